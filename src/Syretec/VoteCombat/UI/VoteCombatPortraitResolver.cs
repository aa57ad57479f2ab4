using System;
using System.Collections.Generic;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    /// Turns a portrait key (<see cref="VoteCombatPortraitKey"/>) into the sprite a circle,
    /// sticker or sentence draws: a character's shipped portrait, a ghost colour's portrait, or
    /// the drawing a player made for a combatant.
    /// </summary>
    public sealed class VoteCombatPortraitResolver
    {
        private static readonly Dictionary<string, Sprite> ghosts = new Dictionary<string, Sprite>(StringComparer.Ordinal);
        private readonly Func<string, Sprite> drawingSprite;

        private VoteCombatPortraitResolver(Func<string, Sprite> drawingSprite)
        {
            this.drawingSprite = drawingSprite;
        }

        /// <summary>The production resolver; drawings come from <paramref name="drawingSprite"/> by combatant id.</summary>
        public static VoteCombatPortraitResolver CreateDefault(Func<string, Sprite> drawingSprite)
        {
            return new VoteCombatPortraitResolver(drawingSprite);
        }

        /// <summary>The sprite a key selects; null for the empty key or art that is not shipped.</summary>
        public Sprite Resolve(string portraitKey)
        {
            switch (VoteCombatPortraitKey.Parse(portraitKey, out string value))
            {
                case VoteCombatPortraitKind.Character:
                    if (IsNoCharacter(value)) return PortraitSpriteLibrary.EmptySlot;
                    return Enum.TryParse(value, out CharacterId id) ? PortraitSpriteLibrary.Get(id) : null;
                case VoteCombatPortraitKind.Ghost:
                    return GhostPortrait(value);
                case VoteCombatPortraitKind.Drawing:
                    return drawingSprite?.Invoke(value);
                default:
                    return null;
            }
        }

        /// <summary>The ghost portrait of a seat colour; null or an unknown colour gives the generic ghost.</summary>
        public static Sprite GhostPortrait(string ghostColor)
        {
            string name = Host.GhostColorResolver.PortraitNameFor(ghostColor);
            if (ghosts.TryGetValue(name, out Sprite cached) && cached != null) return cached;
            Sprite sprite = Resources.Load<Sprite>("Portraits/" + name.ToLowerInvariant());
            ghosts[name] = sprite;
            return sprite;
        }

        /// <summary>True for a character value that names no character (empty or None).</summary>
        public static bool IsNoCharacter(string value)
        {
            return string.IsNullOrEmpty(value)
                || string.Equals(value, nameof(CharacterId.None), StringComparison.OrdinalIgnoreCase);
        }
    }
}
