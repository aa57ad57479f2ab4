/*
 * Carries one authored custom item, its display text, catalog Item and portal room with NPC lines,
 * and flattens the wire-relevant part into a string-keyed dictionary; id, portal room and NPCs
 * stay out of that dictionary.
 */
using System;
using System.Collections.Generic;

namespace Syretec
{
    [Serializable]
    public class CustomItemDefinition
    {
        public string id;
        public string name;
        public string description;
        public string drawingUrl; // optional
        public Item item;
        public string portalRoomName;
        public List<CustomItemPortalNpc> portalNpcs;

        /// <summary>
        /// Name and description are always present, as empty strings when null; every other key
        /// appears only when set, and enums travel as their member names.
        /// </summary>
        public Dictionary<string, object> ToWireDict()
        {
            var d = new Dictionary<string, object>
            {
                { "name", name ?? string.Empty },
                { "description", description ?? string.Empty }
            };
            if (!string.IsNullOrEmpty(drawingUrl)) d["drawingUrl"] = drawingUrl;

            var it = item;
            // With no item the dictionary holds just name, description and maybe drawingUrl.
            if (it == null) return d;

            if (it.placement.HasValue) d["placement"] = it.placement.Value.ToString();
            // False flags are left out rather than sent as false, so a reader must treat a missing
            // key as false.
            if (it.useableFromInventory) d["useableFromInventory"] = true;
            if (it.partyItem) d["partyItem"] = true;
            if (it.rarity.HasValue) d["rarity"] = it.rarity.Value.ToString();
            if (!string.IsNullOrEmpty(it.color)) d["color"] = it.color;

            if (it.effects != null && it.effects.Count > 0)
            {
                var effects = new List<object>();
                foreach (var e in it.effects)
                {
                    // Null effects are skipped, so a list of only nulls is still written as an
                    // empty "effects" list.
                    if (e == null) continue;
                    var ed = new Dictionary<string, object> { { "effect", e.effect.ToString() } };
                    // Each kind adds only its own parameters, e.g. StatBuff gives effect, stat and
                    // amount; kinds not listed send just the effect name.
                    switch (e.effect)
                    {
                        case EventEffectKind.StatBuff:
                            ed["stat"] = e.stat.ToString();
                            ed["amount"] = e.amount;
                            break;
                        case EventEffectKind.Damage:
                        case EventEffectKind.Heal:
                            ed["amount"] = e.amount;
                            break;
                        case EventEffectKind.ApplyStatus:
                            ed["statusType"] = e.statusType.ToString();
                            ed["statusDuration"] = e.statusDuration;
                            break;
                        case EventEffectKind.GrantSkillProficiency:
                        case EventEffectKind.GrantSkill:
                            ed["skill"] = e.skill;
                            break;
                        case EventEffectKind.InterceptSpeech:
                            ed["text"] = e.text;
                            break;
                    }
                    effects.Add(ed);
                }
                d["effects"] = effects;
            }
            return d;
        }
    }

    [Serializable]
    public class CustomItemPortalNpc
    {
        public string characterId;  // CharacterId enum name, e.g. "Fox"
        public string line;         // spoken subtitle
    }
}
