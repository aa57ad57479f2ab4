using System.Collections.Generic;
using System.Threading.Tasks;
using UnityEngine;

namespace Syretec
{
    /// <summary>
    /// Loads and caches stat/skill icon sprites from the SkillIcons and StatIcons addressable groups.
    /// Extends <see cref="SyretecAddressableService{Sprite}"/> to reuse load-and-cache infrastructure.
    /// </summary>
    public class SkillIconAddressableService : SyretecAddressableService<Sprite>
    {
        private const string StatIconsRootAddress = "Assets/MelsaVik/Addressable Groups/StatIcons";
        private const string SkillIconsRootAddress = "Assets/MelsaVik/Addressable Groups/SkillIcons";

        /// <summary>
        /// Skills in this set take their icons from the StatIcons group; every other skill resolves
        /// under SkillIcons.
        /// </summary>
        private static readonly HashSet<Skill> StatSkills = new HashSet<Skill>
        {
            Skill.Strength,
            Skill.Speed,
            Skill.Wisdom,
            Skill.Charisma,
        };

        private static SkillIconAddressableService _instance;

        /// <summary>Returns a singleton instance of this service.</summary>
        public static SkillIconAddressableService Instance => _instance ?? (_instance = new SkillIconAddressableService());

        /// <summary>Constructs the Addressables key for the icon of the given skill.</summary>
        public static string BuildAddress(Skill skill)
        {
            var rootAddress = StatSkills.Contains(skill) ? StatIconsRootAddress : SkillIconsRootAddress;
            // The enum name becomes the file name, so renaming a Skill member silently changes its
            // address.
            return $"{rootAddress}/{skill}.png";
        }

        /// <summary>Preloads and caches all skill icon sprites.</summary>
        public async Task PreloadAsync()
        {
            // Repeat calls return at once; the flag is set only after every load finishes, so two
            // overlapping first calls both load.
            if (IsPreloaded)
            {
                return;
            }

            var addresses = new List<string>();
            foreach (var skill in SkillCheckUtils.AllSkills)
            {
                addresses.Add(BuildAddress(skill));
            }

            Debug.Log($"[SkillIconAddressableService] Preloading {addresses.Count} skill icon addresses...");
            await LoadAndCacheAllAsync(addresses);
            IsPreloaded = true;
            Debug.Log("[SkillIconAddressableService] Preload complete.");
        }

        /// <summary>Returns the cached icon for the given skill, or null if not yet preloaded.</summary>
        public Sprite GetIcon(Skill skill)
        {
            // A cache miss leaves sprite at its default, so the result is null until PreloadAsync
            // has finished.
            TryGetCached(BuildAddress(skill), out var sprite);
            return sprite;
        }
    }
}
