using System.Collections.Generic;

namespace Syretec
{
    /// <summary>
    /// The potion-brewing recipe table: which carried items combine into which brewed potion.
    ///
    /// The recipe data is a plain authored constant. Recipes are unordered pairs, stored as one
    /// canonical key. This is pure data plus validation with no Unity dependency, so it is
    /// unit-testable under EditMode.
    /// </summary>
    public static class PotionRecipes
    {
        // Fallback output item id for a pairing without an authored recipe.
        public const string FallbackResultItemId = "MysteryBrewFoul";

        // Item ids whose cauldron drop is refused outright.
        private static readonly HashSet<string> RefusedIngredients = new HashSet<string>(System.StringComparer.Ordinal) {
            "Gold",
            "LabyrinthKey",
            "RoaringSeal",
            "RevivalPotion",
        };

        // One key per unordered pair, because "A steeped with B" is the same recipe as "B with A".
        private static readonly Dictionary<string, string> Recipes = BuildRecipes(new[] {
            ("HealthPotion", "HealthPotion", "GreaterHealthPotion"),
            ("GreaterHealthPotion", "GreaterHealthPotion", "SuperiorHealthPotion"),
            ("HealthPotion", "JarOfHoney", "GreaterHealthPotion"),
            ("TravelersRation", "TravelersRation", "HealthPotion"),
            ("Bone", "Rock", "StoneskinBrew"),
            ("Bone", "HealthPotion", "OxbloodTonic"),
            ("TarnishedSpoon", "HealthPotion", "QuicksilverDraught"),
            ("MysteriousEgg", "HealthPotion", "ShadowveilPhial"),
            ("GildedAcorn", "HealthPotion", "BlessedWater"),
        });

        /// <summary>True when this item, even alone in the cauldron, is refused outright.</summary>
        public static bool IsRefusedIngredient(string itemId) =>
            !string.IsNullOrEmpty(itemId) && RefusedIngredients.Contains(itemId);

        /// <summary>
        /// The potion this pairing steeps into, or <c>false</c> for a pair with no authored recipe.
        /// Order-independent: A+B and B+A find the same recipe.
        /// </summary>
        public static bool TryGetRecipeResult(string a, string b, out string resultItemId)
        {
            // Output is null on every false return.
            resultItemId = null;
            if (string.IsNullOrEmpty(a) || string.IsNullOrEmpty(b)) return false;
            // Pairs both with the same id, like HealthPotion+HealthPotion, are looked up with the
            // same key format.
            return Recipes.TryGetValue(PairKey(a, b), out resultItemId);
        }

        /// <summary>
        /// Every authored brew target, each distinct id exactly once.
        /// </summary>
        public static IEnumerable<string> AllRecipeResults()
        {
            // Several recipes share a result, such as GreaterHealthPotion, so values are
            // de-duplicated in first-seen order.
            var seen = new HashSet<string>(System.StringComparer.Ordinal);
            foreach (var result in Recipes.Values)
                if (seen.Add(result)) yield return result;
        }

        /// <summary>Canonical unordered key: ids sorted with an ordinal compare and joined with '+'.</summary>
        public static string PairKey(string a, string b) =>
            string.CompareOrdinal(a, b) <= 0 ? $"{a}+{b}" : $"{b}+{a}";

        private static Dictionary<string, string> BuildRecipes(
            IEnumerable<(string, string, string)> entries)
        {
            var table = new Dictionary<string, string>(System.StringComparer.Ordinal);
            foreach (var (ingredientA, ingredientB, resultItemId) in entries)
                table[PairKey(ingredientA, ingredientB)] = resultItemId;
            return table;
        }
    }
}
