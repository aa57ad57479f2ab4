using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Sirenix.OdinInspector;
using Sirenix.Serialization;

namespace Syretec
{
    /// <summary>
    /// A stat modifier together with its scope and optional source.
    /// </summary>
    [System.Serializable]
    public class ActiveModifier
    {
        public StatModifier Modifier;
        public ModifierScope Scope;
        public string SourceId;

        public ActiveModifier() { }

        public ActiveModifier(StatModifier modifier, ModifierScope scope, string sourceId = null)
        {
            Modifier = modifier;
            Scope = scope;
            SourceId = sourceId;
        }

        public ActiveModifier(CharacterStat stat, int amount, ModifierScope scope, string sourceId = null)
            : this(new StatModifier(stat, amount), scope, sourceId) { }

        public ActiveModifier Clone() => new ActiveModifier(Modifier, Scope, SourceId);
    }

    /// <summary>
    /// A look authored for a character as skin configuration display names, resolved to
    /// skin lists by <see cref="AuthoredCharacterLookResolver"/>.
    /// <see cref="IsEmpty"/> means no configurations, i.e. no override.
    /// </summary>
    [System.Serializable]
    public class AuthoredCharacterLook
    {
        public List<string> skinConfigurations;
        public bool replaceSkin;

        public bool IsEmpty => skinConfigurations == null || skinConfigurations.Count == 0;
    }

    /// <summary>
    /// Resolves an <see cref="AuthoredCharacterLook"/>'s skin configurations into the
    /// ordered skin list the rig assembles them from.
    /// </summary>
    public static class AuthoredCharacterLookResolver
    {
        /// <summary>
        /// Configurations <paramref name="spineData"/> does not define are dropped with a warning.
        /// </summary>
        public static List<string> ResolveSkins(AuthoredCharacterLook authoredLook, SpineDataSO spineData, string context)
        {
            // Always returns a list, never null; empty means no override.
            var resolved = new List<string>();
            if (authoredLook == null || authoredLook.IsEmpty)
            {
                return resolved;
            }

            if (spineData == null)
            {
                Debug.LogWarning($"[AuthoredCharacterLookResolver] '{context}' has an authored look but no SpineDataSO on its rig; the look was dropped");
                return resolved;
            }

            // Order follows the authored list, and skins from repeated configurations are added
            // again, not de-duplicated.
            foreach (var configuration in authoredLook.skinConfigurations)
            {
                if (string.IsNullOrEmpty(configuration))
                {
                    continue;
                }

                if (!spineData.TryGetSkinListByDisplayName(configuration, out var skins))
                {
                    Debug.LogWarning($"[AuthoredCharacterLookResolver] '{context}' asks for skin configuration '{configuration}', which '{spineData.name}' does not define; skipped");
                    continue;
                }
                if (skins != null)
                {
                    resolved.AddRange(skins);
                }
            }
            return resolved;
        }
    }

    /// <summary>
    /// Characters and combatants the game no longer contains, mapped to stand-ins
    /// where saved or authored data still names them.
    /// </summary>
    public static class RetiredCharacterIds
    {
        /// <summary>
        /// Name-keyed because a persisted id is a string: the <see cref="CharacterId"/>
        /// enum no longer spells these.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, CharacterId> CharacterStandIns =
            new Dictionary<string, CharacterId>(StringComparer.OrdinalIgnoreCase)
            {
                { "GoblinHalberd", CharacterId.Goblin },
                { "GoblinTorch", CharacterId.Goblin },
                { "DaggerThief", CharacterId.RogueBandit },
                { "Gnoll", CharacterId.Imp },
                { "Spider", CharacterId.GiantBat },
                { "Shaman", CharacterId.Witch },
                { "GnomeHammer", CharacterId.Fighter },
                { "HumanWarrior", CharacterId.Fighter },
                { "HumanMonk", CharacterId.Cleric },
                { "HumanLancer", CharacterId.Paladin },
                { "Snake", CharacterId.GiantRat },
                { "HarpoonFish", CharacterId.Imp },
            };

        /// <summary>
        /// Maps a combatant id that no longer has base stats to its stand-in, falling back
        /// to the character stand-ins; a known combatant stays unresolved.
        /// </summary>
        public static bool TryGetCombatantStandIn(string combatantId, out string standIn)
        {
            standIn = null;
            if (string.IsNullOrEmpty(combatantId) || CombatantCatalog.GetBaseStats(combatantId, true) != null)
            {
                return false;
            }

            if (CombatantStandIns.TryGetValue(combatantId, out standIn))
            {
                return true;
            }

            if (CharacterStandIns.TryGetValue(combatantId, out var characterStandIn))
            {
                standIn = characterStandIn.ToString();
                return true;
            }

            return false;
        }

        /// <summary>
        /// Retired combatant id → the combatant that stands in for it.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, string> CombatantStandIns =
            new Dictionary<string, string>(StringComparer.Ordinal)
            {
                { "Cultist", "CultistWitch" },
                { "GoblinPyromaniac", "Goblin" },
                { "BanditLancer", "BanditLeader" },
                { "GnollHunter", "Imp" },
                { "SnakeVenomous", "GiantRat" },
                { "GiantSpider", "GiantBat" },
                { "HarpoonPiranha", "Imp" },
            };

        /// <summary>
        /// Walks an authored JSON tree and rewrites retired identifiers to their stand-ins.
        /// <para/>
        /// String fields named <c>characterId</c> are rewritten as characters; string entries
        /// of arrays named <c>combatantIds</c> are rewritten as combatants. Returns the number
        /// of values changed.
        /// </summary>
        public static int RewriteRetiredIds(JToken token)
        {
            var changed = 0;
            if (token is JArray array)
            {
                foreach (var item in array)
                {
                    changed += RewriteRetiredIds(item);
                }
                return changed;
            }

            if (!(token is JObject obj))
            {
                return 0;
            }

            // Walks a copy of the property list so values can be replaced during the loop.
            foreach (var prop in obj.Properties().ToList())
            {
                // Only string values are remapped; a characterId that holds an object or array
                // falls through and is searched recursively.
                if (prop.Value.Type == JTokenType.String &&
                    string.Equals(prop.Name, "characterId", StringComparison.OrdinalIgnoreCase) &&
                    TryGetCharacterStandIn(prop.Value.Value<string>(), out var standIn))
                {
                    prop.Value = standIn.ToString();
                    changed++;
                }
                else if (prop.Value is JArray ids &&
                    string.Equals(prop.Name, "combatantIds", StringComparison.OrdinalIgnoreCase))
                {
                    for (var i = 0; i < ids.Count; i++)
                    {
                        if (ids[i].Type != JTokenType.String)
                        {
                            continue;
                        }
                        if (TryGetCombatantStandIn(ids[i].Value<string>(), out var combatantStandIn))
                        {
                            ids[i] = combatantStandIn;
                            changed++;
                        }
                    }
                }
                else
                {
                    changed += RewriteRetiredIds(prop.Value);
                }
            }
            return changed;
        }

        /// <summary>
        /// Maps a name that is no longer a <see cref="CharacterId"/> to its stand-in.
        /// </summary>
        public static bool TryGetCharacterStandIn(string name, out CharacterId standIn)
        {
            standIn = CharacterId.None;
            // Any name the enum still parses, ignoring case and including numeric strings, is
            // treated as current and never remapped.
            if (string.IsNullOrEmpty(name) || Enum.TryParse<CharacterId>(name, true, out _))
            {
                return false;
            }
            return CharacterStandIns.TryGetValue(name, out standIn);
        }
    }

    /// <summary>
    /// Choices available to player
    /// </summary>
    [System.Serializable]
    public class ChoiceOption
    {
        [JsonProperty("text")]
        public string text;

        [JsonProperty("skillCheck")]
        public SkillCheck skillCheck;

        /// <summary>
        /// A skill check without a skill name counts as none.
        /// </summary>
        [JsonIgnore] public bool HasSkillCheck => skillCheck != null && !string.IsNullOrEmpty(skillCheck.skill);
    }

    /// <summary>
    /// A single line of dialogue from a character
    /// </summary>
    [System.Serializable]
    public class DialogueLine
    {
        [JsonProperty("text")]
        public string text;

        [JsonProperty("speaker")]
        public string speaker;
    }

    /// <summary>
    /// Interprets a data effect for a target set and routes the per-target kinds
    /// (damage, kill, heal, status, stat delta, skill proficiency) to the sink.
    /// </summary>
    public static class EffectApplier
    {
        /// <summary>
        /// A fixed amount large enough to empty HP; StatsServiceEffectSink kills with it as plain
        /// damage.
        /// </summary>
        public const int KillDamage = 99999;

        /// <summary>
        /// Apply a per-target data effect to each target id.
        /// Returns true when the effect was one this seam handles (so callers can fall
        /// through to their own verb handling for the rest).
        /// </summary>
        public static bool ApplyToTargets(EventEffect effect, IReadOnlyList<string> targets, IEffectSink sink, string sourceId = null)
        {
            // Returns false on missing input so the caller's own verb handling still runs. An
            // empty target list still returns true for handled kinds.
            if (effect == null || sink == null || targets == null)
            {
                return false;
            }

            switch (effect.effect)
            {
                case EventEffectKind.Damage:
                    foreach (var target in targets)
                    {
                        sink.ApplyDamage(target, effect.amount);
                    }
                    return true;

                case EventEffectKind.Kill:
                    foreach (var target in targets)
                    {
                        sink.ApplyKill(target);
                    }
                    return true;

                case EventEffectKind.Heal:
                    foreach (var target in targets)
                    {
                        sink.ApplyHeal(target, effect.amount);
                    }
                    return true;

                case EventEffectKind.ApplyStatus:
                    foreach (var target in targets)
                    {
                        sink.ApplyStatus(target, effect.statusType, effect.statusDuration, sourceId);
                    }
                    return true;

                case EventEffectKind.StatBuff:
                    foreach (var target in targets)
                    {
                        sink.ApplyStatDelta(target, effect.stat, effect.amount);
                    }
                    return true;

                case EventEffectKind.GrantSkillProficiency:
                    foreach (var target in targets)
                    {
                        sink.GrantSkillProficiency(target, effect.skill);
                    }
                    return true;

                // Verbs this seam does not handle.
                case EventEffectKind.Unlock:
                case EventEffectKind.Despawn:
                case EventEffectKind.GrantSkill:
                case EventEffectKind.Revive:
                case EventEffectKind.SpawnItem:
                case EventEffectKind.SpawnNpc:
                case EventEffectKind.GiveGold:
                case EventEffectKind.TeleportParty:
                case EventEffectKind.OpenPortal:
                case EventEffectKind.GiveItem:
                case EventEffectKind.ForceSay:
                case EventEffectKind.InterceptSpeech:
                case EventEffectKind.RunBonus:
                case EventEffectKind.OpportunityDefense:
                case EventEffectKind.CombatVotes:
                case EventEffectKind.StealGold:
                case EventEffectKind.TakeFromLootPile:
                case EventEffectKind.LootBody:
                case EventEffectKind.SpendGold:
                case EventEffectKind.EndCombat:
                case EventEffectKind.Rename:
                case EventEffectKind.JumpHeightMultiplier:
                    return false;

                default:
                    Debug.LogWarning($"[EffectApplier] Unhandled effect kind {effect.effect}");
                    return false;
            }
        }
    }

    /// <summary>
    /// Live-game effect sink over StatsService.
    /// </summary>
    public class StatsServiceEffectSink : IEffectSink
    {
        private readonly StatsService stats;

        public StatsServiceEffectSink(StatsService stats)
        {
            this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
        }

        public void ApplyDamage(string entityId, int amount) => stats.ApplyDamage(entityId, amount);

        /// <summary>
        /// Goes straight to damage, so the Invincible and boss rules in
        /// StatsServiceCombatantMutator.Kill do not apply here.
        /// </summary>
        public void ApplyKill(string entityId) => stats.ApplyDamage(entityId, EffectApplier.KillDamage);

        public void ApplyHeal(string entityId, int amount) => stats.Heal(entityId, amount);

        public void ApplyStatus(string entityId, StatusAilmentType type, int duration, string sourceId) =>
            stats.AddStatus(entityId, new StatusEffect(type, duration, sourceId));

        public void ApplyStatDelta(string entityId, CharacterStat stat, int delta)
        {
            // A zero delta would only add an empty permanent modifier, so it is skipped.
            if (delta == 0)
            {
                return;
            }
            // Permanent scope, unlike CombatEffectSink, which adds CombatTransient modifiers.
            stats.AddModifier(entityId, ModifierScope.Permanent, stat, delta);
        }

        public void GrantSkillProficiency(string entityId, string skill) =>
            stats.GrantSkillProficiency(entityId, skill);
    }

    /// <summary>
    /// Combat sink over an <see cref="ICombatantMutator"/>: applies each change, reports the
    /// matching combat events (damage, death, revival, heal, status) and publishes the result.
    /// </summary>
    public class CombatEffectSink : IEffectSink
    {
        private readonly ICombatantMutator mutator;
        private readonly Func<string, CombatantModel> lookup;
        private readonly Action<CombatEvent> onEvent;
        private readonly Action publish;
        private readonly string sourceId;

        public CombatEffectSink(
            ICombatantMutator mutator,
            Func<string, CombatantModel> lookup,
            Action<CombatEvent> onEvent = null,
            Action publish = null,
            string sourceId = null)
        {
            this.mutator = mutator ?? throw new ArgumentNullException(nameof(mutator));
            this.lookup = lookup ?? throw new ArgumentNullException(nameof(lookup));
            this.onEvent = onEvent;
            this.publish = publish;
            this.sourceId = sourceId;
        }

        private CombatantModel Get(string id) =>
            string.IsNullOrEmpty(id) ? null : lookup(id);

        public void ApplyDamage(string entityId, int amount)
        {
            if (amount <= 0) return;
            // The model is read again after mutating, so lookup must return the live object for hp
            // - before.hp to reflect the change.
            var before = Get(entityId);
            if (before == null) return;
            var hp = before.hp;
            mutator.Damage(entityId, amount);
            // Reports the HP actually lost after Fragile and other adjustments, not the requested
            // amount. Example: 20 HP hit for 50 reports 20.
            onEvent?.Invoke(CombatEvent.Damage(sourceId ?? entityId, entityId, hp - before.hp));
            if (before.hp <= 0) onEvent?.Invoke(CombatEvent.Died(entityId));
            publish?.Invoke();
        }

        public void ApplyKill(string entityId)
        {
            var before = Get(entityId);
            // Already-down or unknown targets are skipped so no second death is reported.
            if (before == null || before.hp <= 0) return;
            var hp = before.hp;
            mutator.Kill(entityId);
            onEvent?.Invoke(CombatEvent.Damage(sourceId ?? entityId, entityId, hp - before.hp));
            // Death is only reported if HP actually reached zero; a boss may survive the fixed
            // kill damage.
            if (before.hp <= 0) onEvent?.Invoke(CombatEvent.Died(entityId));
            publish?.Invoke();
        }

        public void ApplyHeal(string entityId, int amount)
        {
            if (amount <= 0) return;
            var before = Get(entityId);
            if (before == null) return;
            var hp = before.hp;
            // A downed target has its injuries cleared before healing, so the heal takes effect.
            if (hp <= 0) mutator.ClearInjuries(entityId);
            mutator.Heal(entityId, amount);
            // Revived is raised before Heal so listeners see the target standing before the HP
            // gain.
            if (hp <= 0 && before.hp > 0) onEvent?.Invoke(CombatEvent.Revived(entityId));
            // Reports the HP actually gained, which may be less than amount.
            onEvent?.Invoke(CombatEvent.Heal(sourceId ?? entityId, entityId, before.hp - hp));
            publish?.Invoke();
        }

        public void ApplyStatus(string entityId, StatusAilmentType type, int duration, string statusSourceId)
        {
            if (Get(entityId) == null) return;
            // An explicit status source wins, and the sink's own source is the fallback.
            mutator.AddStatus(entityId, new StatusEffect(type, duration, statusSourceId ?? sourceId));
            onEvent?.Invoke(CombatEvent.StatusApplied(sourceId ?? entityId, entityId, type));
            publish?.Invoke();
        }

        public void ApplyStatDelta(string entityId, CharacterStat stat, int delta)
        {
            if (delta == 0) return;
            var before = Get(entityId);
            if (before == null) return;
            // Transient modifiers belong to the combat and raise no combat event, only a publish.
            before.AddModifier(ModifierScope.CombatTransient, stat, delta, sourceId);
            publish?.Invoke();
        }

        public void GrantSkillProficiency(string entityId, string skill)
        {
            var before = Get(entityId);
            if (before == null) return;
            // Publishes only when a new proficiency was actually added.
            if (before.AddSkillProficiency(skill)) publish?.Invoke();
        }
    }

    /// <summary>
    /// Combatant mutations over <see cref="StatsService"/>. Fragile makes every wound lethal;
    /// Kill spares Invincible targets and deals a fixed amount to bosses.
    /// </summary>
    public sealed class StatsServiceCombatantMutator : ICombatantMutator
    {
        /// <summary>
        /// The fixed amount a Kill deals to a boss instead of its full HP.
        /// </summary>
        public const int BossKillDamage = 15;

        private readonly StatsService stats;
        private readonly Func<string, bool> isBoss;

        public StatsServiceCombatantMutator(StatsService stats, Func<string, bool> isBoss = null)
        {
            this.stats = stats ?? throw new ArgumentNullException(nameof(stats));
            this.isBoss = isBoss;
        }

        public void Damage(string entityId, int amount)
        {
            if (amount <= 0) return;
            var model = stats.Get(entityId);
            if (model == null) return;
            stats.ApplyDamage(entityId, FragileAdjusted(model, amount));
        }

        public void Kill(string entityId)
        {
            var model = stats.Get(entityId);
            // Kill on a downed or unknown target does nothing.
            if (model == null || model.hp <= 0) return;
            if (model.HasStatus(StatusAilmentType.Invincible)) return;
            // Non-bosses take exactly their current HP; with a null isBoss every target counts as
            // a non-boss.
            var kill = isBoss != null && isBoss(entityId) ? BossKillDamage : model.hp;
            stats.ApplyDamage(entityId, FragileAdjusted(model, kill));
        }

        /// <summary>
        /// A Fragile target takes at least its current HP, so any wound is lethal;
        /// damage already at or above that is untouched.
        /// </summary>
        private static int FragileAdjusted(CombatantModel model, int damage)
        {
            if (!model.HasStatus(StatusAilmentType.Fragile)) return damage;
            // Example: at 30 HP a Fragile target hit for 4 takes 30, and hit for 45 takes 45.
            return Math.Max(damage, model.hp);
        }

        public void Heal(string entityId, int amount) =>
            stats.Heal(entityId, amount);

        public void AddStatus(string entityId, StatusEffect effect) =>
            stats.AddStatus(entityId, effect);

        public void RemoveStatus(string entityId, StatusAilmentType type) =>
            stats.RemoveStatus(entityId, type);

        public void ClearInjuries(string entityId) =>
            stats.ClearInjuries(entityId);
    }

    /// <summary>
    /// Quest ending reported in an AI response.
    /// </summary>
    [System.Serializable]
    public class EndQuest
    {
        /// <summary>
        /// Only meaningful when endQuest is present; a false value still ends the quest, as a
        /// failure.
        /// </summary>
        [JsonProperty("success")]
        public bool success;
    }

    /// <summary>
    /// LLM response for environment action resolution.
    /// </summary>
    [System.Serializable]
    public class EnvironmentAIResponse
    {
        [JsonProperty("visibleCharacters")]
        public List<string> visibleCharacters;

        /// <summary>
        /// Id of a skill check the model fired, if any.
        /// </summary>
        [JsonProperty("skillCheckId")]
        public string skillCheckId;

        /// <summary>
        /// A skill check the model proposed on the spot, if any.
        /// </summary>
        [JsonProperty("adHocSkillCheck")]
        public SkillCheck adHocSkillCheck;

        /// <summary>
        /// Changes to existing objects' declared state.
        /// </summary>
        [JsonProperty("objectStateChanges")]
        public List<EnvironmentObjectStateChangeDTO> objectStateChanges;

        /// <summary>
        /// World ID of the scene to journey TO, or empty/null for no transition.
        /// </summary>
        [JsonProperty("sceneTransition")]
        public string sceneTransition;

        /// <summary>
        /// New place fields (only set if sceneTransition was "new").
        /// </summary>
        [JsonProperty("newPlace")]
        public EnvironmentNewPlaceDTO newPlace;

        /// <summary>
        /// Optional numbered arrival line (1-based) for the newly-arrived characters.
        /// </summary>
        [JsonProperty("arrivalLine")]
        public int? arrivalLine;

        /// <summary>
        /// New characters that just arrived (only if scene transition)
        /// </summary>
        [JsonProperty("newCharacters")]
        public List<EnvironmentNewCharacterDTO> newCharacters;

        /// <summary>
        /// Set when the quest ends; presence ends the quest, absence never does.
        /// </summary>
        [JsonProperty("endQuest")]
        public EndQuest endQuest;

        /// <summary>
        /// Ends the quest on presence alone, whatever success holds.
        /// </summary>
        [JsonIgnore] public bool ShouldEndQuest => endQuest != null;

        /// <summary>
        /// Either form counts; both may be set at once.
        /// </summary>
        [JsonIgnore] public bool HasSkillCheck => !string.IsNullOrEmpty(skillCheckId) || adHocSkillCheck != null;

        /// <summary>
        /// Characters joining the party.
        /// </summary>
        [JsonProperty("partyAdditions")]
        public List<EnvironmentPartyAdditionDTO> partyAdditions;

        [JsonProperty("partyRemovals")]
        public List<string> partyRemovals;

        /// <summary>
        /// Per-character emotion cues for this beat.
        /// </summary>
        [JsonProperty("characterEmotions")]
        public List<EnvironmentCharacterEmotionDTO> characterEmotions;

        /// <summary>
        /// Characters who die at this beat.
        /// </summary>
        [JsonProperty("killedCharacters")]
        public List<string> killedCharacters;

        /// <summary>
        /// Knocked-out characters who wake at this beat.
        /// </summary>
        [JsonProperty("revivedCharacters")]
        public List<string> revivedCharacters;

        /// <summary>
        /// Ordered answers for machine-owned choice slots.
        /// </summary>
        [JsonProperty("botAnswers")]
        public List<string> botAnswers;
    }

    /// <summary>
    /// DTO for new place in AI response
    /// </summary>
    [System.Serializable]
    public class EnvironmentNewPlaceDTO
    {
        [JsonProperty("name")]
        public string name;

        [JsonProperty("description")]
        public string description;

        /// <summary>
        /// Optional backdrop id.
        /// </summary>
        [JsonProperty("backdrop")]
        public string backdrop;
    }

    /// <summary>
    /// DTO for new character in AI response
    /// </summary>
    [System.Serializable]
    public class EnvironmentNewCharacterDTO
    {
        [JsonProperty("id")]
        public string id;

        [JsonProperty("name")]
        public string name;

        [JsonProperty("description")]
        public string description;

        /// <summary>
        /// Canonical CharacterId enum name (CharacterId.ToString()). Optional.
        /// </summary>
        [JsonProperty("characterId")]
        public string characterId;

        /// <summary>
        /// InworldVoiceGender enum name. Optional.
        /// </summary>
        [JsonProperty("voiceGender")]
        public string voiceGender;

        /// <summary>
        /// InworldVoiceAge enum name. Optional; see voiceGender.
        /// </summary>
        [JsonProperty("voiceAge")]
        public string voiceAge;

        /// <summary>
        /// Parsed view of <see cref="voiceGender"/>; Unknown for absent or unrecognized names.
        /// </summary>
        [JsonIgnore]
        public InworldVoiceGender VoiceGender =>
            Enum.TryParse<InworldVoiceGender>(voiceGender, ignoreCase: true, out var value)
                ? value
                : InworldVoiceGender.Unknown;

        /// <summary>
        /// Parsed view of <see cref="voiceAge"/>; Unknown for absent or unrecognized names.
        /// </summary>
        [JsonIgnore]
        public InworldVoiceAge VoiceAge =>
            Enum.TryParse<InworldVoiceAge>(voiceAge, ignoreCase: true, out var value)
                ? value
                : InworldVoiceAge.Unknown;
    }

    /// <summary>
    /// DTO for a character emotion cue in AI response
    /// </summary>
    [System.Serializable]
    public class EnvironmentCharacterEmotionDTO
    {
        [JsonProperty("characterId")]
        public string characterId;

        /// <summary>
        /// Name of the emotion the character shows.
        /// </summary>
        [JsonProperty("emotion")]
        public string emotion;
    }

    /// <summary>
    /// DTO for object state change in AI response
    /// </summary>
    [System.Serializable]
    public class EnvironmentObjectStateChangeDTO
    {
        [JsonProperty("objectId")]
        public string objectId;

        [JsonProperty("newState")]
        public string newState;
    }

    /// <summary>
    /// DTO for party addition in AI response
    /// </summary>
    [System.Serializable]
    public class EnvironmentPartyAdditionDTO
    {
        [JsonProperty("id")]
        public string id;

        [JsonProperty("name")]
        public string name;

        /// <summary>
        /// CharacterId enum name (e.g. "Slime", "Player") or a numeric enum value as string.
        /// </summary>
        [JsonProperty("characterId")]
        public string characterId;
    }
}
