using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Spine;
using Spine.Unity;

namespace Syretec
{
    /// <summary>Deals a different skin card to each rig of a group that shares one skeleton, re-dealt
    /// whenever the component is enabled.
    ///
    /// Each rig deals from the folder of its own initial skin; a card is eligible only when every
    /// rig's folder carries it, and the default skin stays out. Each rig also starts its current
    /// animation at a random time.</summary>
    [DisallowMultipleComponent]
    public sealed class SpineSkinDealer : MonoBehaviour
    {
        [SerializeField] private SkeletonAnimation[] rigs = Array.Empty<SkeletonAnimation>();

        public IReadOnlyList<SkeletonAnimation> Rigs => rigs;

        public void Configure(SkeletonAnimation[] rigs)
        {
            if (rigs == null || rigs.Length == 0)
                throw new ArgumentException("Deal to at least one rig.", nameof(rigs));
            foreach (var rig in rigs)
            {
                if (rig == null)
                    throw new ArgumentException("A rig is missing.", nameof(rigs));
                // Every rig must use the first rig's skeleton data, because Deal takes its skins
                // from rigs[0].
                if (rig.skeletonDataAsset != rigs[0].skeletonDataAsset)
                    throw new ArgumentException("The rigs must share one skeleton.", nameof(rigs));
            }
            this.rigs = (SkeletonAnimation[])rigs.Clone();
        }

        /// Everything up to and including the LAST slash: the folder a skin lives in, or nothing
        /// for a skin at a skeleton's root.
        public static string Folder(string skin)
        {
            // For example, "outfits/red" gives "outfits/", and a skin with no slash gives "".
            return string.IsNullOrEmpty(skin) ? "" : skin.Substring(0, skin.LastIndexOf('/') + 1);
        }

        public static string Card(string skin)
        {
            // For example, "outfits/red" gives "red". A null skin name throws here.
            return skin.Substring(skin.LastIndexOf('/') + 1);
        }

        public void Deal(System.Random random)
        {
            if (rigs.Length == 0)
                return;
            // Every rig is built first, so each has its Skeleton and AnimationState to deal to.
            foreach (var rig in rigs)
                rig.Initialize(false, true);
            var data = rigs[0].Skeleton.Data;

            // The folder each rig deals from, and the cards by NAME from the first skeleton: a card
            // is eligible when every rig's folder carries it and it is not the default skin.
            var folders = rigs.Select(rig => Folder(rig.initialSkinName)).ToArray();
            var cards = new List<string>();
            foreach (var skin in data.Skins)
            {
                var card = Card(skin.Name);
                // A card counts once, even if several folders carry it, and only when each rig's
                // own folder has a skin of that name.
                if (skin == data.DefaultSkin || cards.Contains(card) || !folders.All(folder => data.FindSkin(folder + card) != null))
                    continue;
                cards.Add(card);
            }
            // A Fisher-Yates shuffle: every order of the cards is equally likely.
            for (int i = cards.Count - 1; i > 0; i -= 1)
            {
                int j = random.Next(i + 1);
                (cards[i], cards[j]) = (cards[j], cards[i]);
            }

            for (int index = 0; index < rigs.Length; index += 1)
            {
                var skeleton = rigs[index].Skeleton;
                if (cards.Count > 0)
                {
                    // Slots the card does not carry fall back to the setup pose.
                    skeleton.SetSkin(data.FindSkin($"{folders[index]}{cards[index % cards.Count]}"));
                    skeleton.SetSlotsToSetupPose();
                }
                var entry = rigs[index].AnimationState.GetCurrent(0);
                // A zero-length animation is skipped, since it has no time range to randomise
                // within.
                if (entry != null && entry.Animation.Duration > 0f)
                    entry.TrackTime = (float)(random.NextDouble() * entry.Animation.Duration);
            }
        }

        private void OnEnable()
        {
            Deal(new System.Random());
        }
    }
}
