using System;
using Syretec.VoteCombat.Host;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
    /// <summary>
    ///     Everything <see cref="VoteCombatHostView" /> needs beyond live match data.
    /// </summary>
    public sealed class VoteCombatHostViewOptions
    {
        /// <param name="kit">The template's prefabs + theme.</param>
        /// <param name="sfx">Sound sink.</param>
        /// <param name="drawingSprite">Drawing key -> sprite.</param>
        /// <param name="combatSpeed">Host UI speed; null = 1.</param>
        /// <param name="isTelevision">TV embed; null = read <see cref="PlatformCapabilities" />.</param>
        /// <param name="motion">False = final state.</param>
        /// <param name="parent">Where to put the view.</param>
        public VoteCombatHostViewOptions(VoteCombatUiKit kit, IVoteCombatSfx sfx = null,
            Func<string, Sprite> drawingSprite = null, Func<float> combatSpeed = null, bool? isTelevision = null,
            bool motion = true, RectTransform parent = null, IVoteCombatText text = null,
            VoteCombatPortraitResolver portraitResolver = null, IVoteCombatPhaseTimer phaseTimer = null,
            Func<string> roomCode = null)
        {
            Kit = kit;
            Sfx = sfx;
            DrawingSprite = drawingSprite;
            // Speed is read through the delegate on each call, so a caller can change it
            // mid-match; the default always answers 1.
            CombatSpeed = combatSpeed ?? (() => 1f);
            // Resolved once here; a later change in platform capabilities does not reach an
            // options object already built.
            IsTelevision = isTelevision ?? PlatformCapabilities.Current.IsTelevision;
            Motion = motion;
            Parent = parent;
            Text = text ?? LocalizationVoteCombatText.Instance;
            // The default resolver is built from the same drawing lookup, so drawings resolve the
            // same way as through DrawingSprite.
            PortraitResolver = portraitResolver ?? VoteCombatPortraitResolver.CreateDefault(drawingSprite);
            PhaseTimer = phaseTimer;
            // RoomCode is never null; with no source it answers null, so readers must still handle
            // a null code.
            RoomCode = roomCode ?? (() => null);
        }

        public VoteCombatUiKit Kit { get; }
        public IVoteCombatSfx Sfx { get; }
        public Func<string, Sprite> DrawingSprite { get; }
        public Func<float> CombatSpeed { get; }
        public bool IsTelevision { get; }
        public bool Motion { get; }
        public RectTransform Parent { get; }
        public IVoteCombatText Text { get; }
        public VoteCombatPortraitResolver PortraitResolver { get; }
        public IVoteCombatPhaseTimer PhaseTimer { get; }
        public Func<string> RoomCode { get; }
    }
}
