using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Dice skin textures and the numbers masks used for the lucky/terrible faces, organized under
    /// <c>Assets/MelsaVik/Addressable Groups/DiceSkins</c>, plus the dice style patterns; preloaded once.
    /// </summary>
    public class DiceTextureAddressableService : SyretecAddressableService<Texture2D>
    {
        private const string DiceSkinsRootAddress = "Assets/MelsaVik/Addressable Groups/DiceSkins";
        private const string DiceStylesRootAddress = "Assets/MelsaVik/Addressable Groups/DiceStyles";

        /// <summary>
        /// The last skin tried for a main texture, so its textures should always exist for each die
        /// type.
        /// </summary>
        public static readonly DiceSkinId GlobalFallbackDiceSkinId = DiceSkinId.Red;

        private static readonly DiceType[] AllDiceTypes = (DiceType[])System.Enum.GetValues(typeof(DiceType));

        /// <summary>Every skin this service knows, <see cref="DiceSkinId.None"/> excluded.</summary>
        private static readonly DiceSkinId[] AllSkinIds = ((DiceSkinId[])System.Enum.GetValues(typeof(DiceSkinId)))
            .Where(id => id != DiceSkinId.None)
            .ToArray();

        private static DiceTextureAddressableService _instance;

        public static DiceTextureAddressableService Instance
        {
            get
            {
                if (_instance == null)
                {
                    _instance = new DiceTextureAddressableService();
                }

                return _instance;
            }
        }

        /// <summary>
        /// The main die texture for a skin: <c>{DiceType}/Skins/{DiceSkinId}/{Variant}.png</c>.
        /// </summary>
        public static string BuildSkinAddress(DiceType diceType, DiceSkinId skinId, SkinVariant variant)
        {
            return $"{DiceSkinsRootAddress}/{diceType}/Skins/{skinId}/{variant}.png";
        }

        /// <summary>
        /// The numbers (digit) mask used for the lucky/terrible variants: a die's digit positions
        /// differ, so this lives per die type under Numbers Masks, not Skins.
        /// </summary>
        public static string BuildNumbersMaskAddress(DiceType diceType, MaskVariant variant)
        {
            return $"{DiceSkinsRootAddress}/{diceType}/Numbers Masks/{variant}.png";
        }

        /// <summary>The greyscale key behind a dice style (DiceStyles happen not to need a DiceType).</summary>
        public static string BuildStylePatternAddress(string style)
        {
            return $"{DiceStylesRootAddress}/{style}.png";
        }

        /// <summary>Preloads all known die textures (every skin and numbers mask) under the DiceSkins addressable group, once.</summary>
        public async Task PreloadAsync()
        {
            // The flag is set only once every load has completed, so an exception here leaves it
            // false and the next call tries again.
            if (IsPreloaded)
            {
                return;
            }

            var addresses = new List<string>();
            // Each die type adds three skin variants per skin plus three masks; for example, 2
            // types and 5 skins give 2 × (15 + 3) = 36 addresses before the style patterns are
            // added.
            foreach (DiceType diceType in AllDiceTypes)
            {
                foreach (DiceSkinId skinId in AllSkinIds)
                {
                    addresses.Add(BuildSkinAddress(diceType, skinId, SkinVariant.Default));
                    addresses.Add(BuildSkinAddress(diceType, skinId, SkinVariant.Lucky));
                    addresses.Add(BuildSkinAddress(diceType, skinId, SkinVariant.Terrible));
                }

                addresses.Add(BuildNumbersMaskAddress(diceType, MaskVariant.Default));
                addresses.Add(BuildNumbersMaskAddress(diceType, MaskVariant.OnlyOnes));
                addresses.Add(BuildNumbersMaskAddress(diceType, MaskVariant.OnlyTwenties));
            }

            // The key patterns for every known style.
            foreach (string style in DiceStyleRecipe.Styles)
            {
                addresses.Add(BuildStylePatternAddress(style));
            }

            Debug.Log($"[DiceTextureAddressableService] Preloading {addresses.Count} dice texture addresses...");
            await LoadAndCacheAllAsync(addresses);
            IsPreloaded = true;
            Debug.Log("[DiceTextureAddressableService] Preload complete.");
        }

        /// <summary>
        /// Resolves the (texture, mask) pair for a die based on the player's requested skin and the
        /// roll's special effect. Falls back to the given fallback skin, then to
        /// <see cref="GlobalFallbackDiceSkinId"/>, so the system stays resilient.
        /// </summary>
        public (Texture2D texture, Texture2D numbersTexture) GetTextures(DiceType diceType, DiceSkinId requestedDiceSkinId, DiceSkinId fallbackDiceSkinId, SkillGameSpecialEffect specialDiceEffect)
        {
            Texture2D mainTexture = ResolveMainTexture(diceType, requestedDiceSkinId, fallbackDiceSkinId, specialDiceEffect);
            Texture2D numbersTexture = ResolveNumbersMaskTexture(diceType, specialDiceEffect);

            if (mainTexture == null)
            {
                Debug.LogError($"[DiceTextureAddressableService] Failed to resolve main texture. " +
                               $"Requested skin {requestedDiceSkinId}, fallback {fallbackDiceSkinId}, " +
                               $"effect {specialDiceEffect}, type {diceType}");
            }

            return (mainTexture, numbersTexture);
        }

        /// <summary>Key pattern for a style, or null for a style the recipe doesn't know or that isn't cached.</summary>
        public Texture2D GetStylePattern(string style)
        {
            // Styles unknown to DiceStyleRecipe return null without a cache lookup.
            if (DiceStyleRecipe.For(style) == null)
            {
                return null;
            }

            // Only the cache is read here; a pattern that has not been preloaded gives null and is
            // not loaded on demand.
            TryGetCached(BuildStylePatternAddress(style), out Texture2D cached);
            return cached;
        }

        private Texture2D ResolveMainTexture(DiceType diceType, DiceSkinId requestedDiceSkinId, DiceSkinId fallbackDiceSkinId, SkillGameSpecialEffect specialDiceEffect)
        {
            SkinVariant variant = SpecialEffectToSkinVariant(specialDiceEffect);

            // The cache is the only source: these lookups never load, so textures must have been
            // preloaded first.
            if (TryGetCached(BuildSkinAddress(diceType, requestedDiceSkinId, variant), out Texture2D tex)) return tex;
            if (TryGetCached(BuildSkinAddress(diceType, fallbackDiceSkinId, variant), out tex)) return tex;
            // The variant stays the same through every fallback, so a lucky roll never falls back
            // to a default texture.
            if (TryGetCached(BuildSkinAddress(diceType, GlobalFallbackDiceSkinId, variant), out tex)) return tex;

            return null;
        }

        private Texture2D ResolveNumbersMaskTexture(DiceType diceType, SkillGameSpecialEffect specialDiceEffect)
        {
            MaskVariant variant = SpecialEffectToMaskVariant(specialDiceEffect);

            // A Default variant skips straight to the default mask; a special variant that is
            // missing also falls back to it.
            if (variant != MaskVariant.Default && TryGetCached(BuildNumbersMaskAddress(diceType, variant), out Texture2D tex))
            {
                return tex;
            }

            // The result may still be null when even the default mask is not cached.
            TryGetCached(BuildNumbersMaskAddress(diceType, MaskVariant.Default), out tex);
            return tex;
        }

        private static SkinVariant SpecialEffectToSkinVariant(SkillGameSpecialEffect effect)
        {
            switch (effect)
            {
                case SkillGameSpecialEffect.LuckyDice: return SkinVariant.Lucky;
                case SkillGameSpecialEffect.TerribleDice: return SkinVariant.Terrible;
                default: return SkinVariant.Default;
            }
        }

        private static MaskVariant SpecialEffectToMaskVariant(SkillGameSpecialEffect effect)
        {
            switch (effect)
            {
                // Lucky rolls show only twenties and terrible rolls only ones, which matches the
                // mask names.
                case SkillGameSpecialEffect.LuckyDice: return MaskVariant.OnlyTwenties;
                case SkillGameSpecialEffect.TerribleDice: return MaskVariant.OnlyOnes;
                default: return MaskVariant.Default;
            }
        }

        /// <summary>
        /// The enum names are part of the asset paths, so renaming a member changes which file is
        /// loaded.
        /// </summary>
        public enum SkinVariant
        {
            Default,
            Lucky,
            Terrible
        }

        public enum MaskVariant
        {
            Default,
            OnlyOnes,
            OnlyTwenties
        }
    }
}
