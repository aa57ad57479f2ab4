using System;
using System.Collections.Generic;
using System.IO;
using Syretec;
using Newtonsoft.Json;
using UnityEngine;

/// <summary>
/// The presentation recipe for a dice style — the tables in the shipped
/// <c>Crossplatform/dice/diceStyles.json</c>.
/// </summary>
public sealed class DiceStyleRecipe
{
    /// <summary>Shipped next to the dice masks, under the streaming assets folder.</summary>
    public const string TableSubPath = "Crossplatform/dice/diceStyles.json";

    /// <summary>Edge-tap width is authored against a 540 px albedo.</summary>
    public const float EdgeTapReferenceSize = 540f;

    /// <summary>
    /// Loaded lazily on first use and kept for the process lifetime, including the empty fallback
    /// after a failed load.
    /// </summary>
    static Table shipped;

    readonly string style;
    readonly float tint;
    readonly Vector4 edgePaint;

    DiceStyleRecipe(string style, float tint, Vector4 edgePaint)
    {
        this.style = style;
        this.tint = tint;
        this.edgePaint = edgePaint;
    }

    /// <summary>Every style the table knows about. Empty rather than null when the table did not load.</summary>
    public static IReadOnlyCollection<string> Styles => Shipped.Styles;

    public string Style => style;
    public float Tint => tint;
    public Vector4 EdgePaint => edgePaint;

    /// <summary>Whether the recipe uses the synthetic gold-rim rule (<c>_EdgePaint</c>) rather than leaving the dice's own gold marks untinted.</summary>
    internal bool PaintsEdges => edgePaint.w > 0f;

    /// <summary>The recipe for a style id, or null for an id the table does not know about.</summary>
    public static DiceStyleRecipe For(string style) => Shipped.For(style);

    /// <summary>Whole tile repetitions across the unit UV square for a die.</summary>
    public static int UvScale(DiceType die) => Shipped.UvScale(die);

    /// <summary>Rim-tap width in texels for an albedo of the given width.</summary>
    public static float EdgeTapTexels(int size) => size / EdgeTapReferenceSize;

    /// <summary>
    /// Styling applies only to dice showing the normal effect.
    /// </summary>
    public static bool AppliesTo(SkillGameSpecialEffect effect) =>
        effect == SkillGameSpecialEffect.Normal;

    /// <summary>The dice-style id a catalog item grants, or null when the item is not a dice style.</summary>
    public static string StyleOfItem(string diceStyleItemId, Func<string, Item> itemLookup = null)
    {
        if (string.IsNullOrEmpty(diceStyleItemId))
            return null;
        // Lookup is injectable so callers can resolve items without the global catalog.
        var item = (itemLookup ?? ItemCatalog.Get)(diceStyleItemId);
        return item is { IsDiceStyle: true } ? item.diceStyle : null;
    }

    /// <summary>Parses a diceStyles.json document. Throws on malformed or incomplete tables.</summary>
    public static Table Parse(string json)
    {
        var file = JsonConvert.DeserializeObject<TableFile>(json)
            ?? throw new FormatException("empty dice style table");

        var scales = new Dictionary<DiceType, int>();
        // Every DiceType must have a positive scale, so adding an enum value makes an old table
        // fail to parse.
        foreach (DiceType die in Enum.GetValues(typeof(DiceType)))
        {
            if (file.dieUvScale == null || !file.dieUvScale.TryGetValue(die.ToString(), out var scale) || scale <= 0)
                throw new FormatException($"dice style table: no pattern scale for {die}");
            scales[die] = scale;
        }

        var recipes = new Dictionary<string, DiceStyleRecipe>(StringComparer.Ordinal);
        // A missing styles block is an empty table, not an error; a null entry reads as tint 0
        // with no edge paint.
        foreach (var entry in file.styles ?? new Dictionary<string, StyleEntry>())
        {
            var style = entry.Value ?? new StyleEntry();
            // Tint is a blend weight and must stay within 0..1 inclusive.
            if (style.tint < 0f || style.tint > 1f)
                throw new FormatException($"dice style table: {entry.Key} tint {style.tint} is not 0..1");
            var edgePaint = style.edgePaint;
            recipes[entry.Key] = new DiceStyleRecipe(
                entry.Key,
                style.tint,
                edgePaint == null ? Vector4.zero : new Vector4(edgePaint.r, edgePaint.g, edgePaint.b, edgePaint.opacity)
            );
        }
        return new Table(recipes, scales);
    }

    static Table Shipped
    {
        get
        {
            if (shipped != null)
                return shipped;
            var path = Path.Combine(Application.streamingAssetsPath, TableSubPath);
            try
            {
                // Any read or parse failure, including a missing file, falls back to the empty
                // table rather than throwing to callers.
                shipped = Parse(File.ReadAllText(path));
            }
            catch (Exception e)
            {
                Debug.LogError($"[DiceStyleRecipe] Failed to load {TableSubPath}; dice styles will not show: {e}");
                shipped = Table.Empty;
            }
            return shipped;
        }
    }

    /// <summary>A parsed table of dice-style recipes, immutable once built.</summary>
    public sealed class Table
    {
        /// <summary>
        /// Has no scales, so UvScale falls back to 1 for every die.
        /// </summary>
        public static readonly Table Empty = new(new Dictionary<string, DiceStyleRecipe>(StringComparer.Ordinal), new Dictionary<DiceType, int>());

        readonly Dictionary<string, DiceStyleRecipe> recipes;
        readonly Dictionary<DiceType, int> scales;

        internal Table(Dictionary<string, DiceStyleRecipe> recipes, Dictionary<DiceType, int> scales)
        {
            this.recipes = recipes;
            this.scales = scales;
        }

        /// <summary>Every style the table knows about.</summary>
        public IReadOnlyCollection<string> Styles => recipes.Keys;

        /// <summary>The recipe for a style id, or null for an id the table does not know about.</summary>
        public DiceStyleRecipe For(string style)
        {
            // Null and empty ids both miss rather than throwing from the dictionary.
            return !string.IsNullOrEmpty(style) && recipes.TryGetValue(style, out var recipe) ? recipe : null;
        }

        /// <summary>Whole tile repetitions across the unit UV square for a die; 1 when the table has none.</summary>
        public int UvScale(DiceType die)
        {
            return scales.TryGetValue(die, out var scale) ? scale : 1;
        }
    }

    // Mirrors shipped dice/diceStyles.json; existing fields must keep their names.
    [Serializable]
    sealed class TableFile
    {
        public Dictionary<string, int> dieUvScale;
        public Dictionary<string, StyleEntry> styles;
    }

    [Serializable]
    sealed class StyleEntry
    {
        public float tint;
        public EdgePaintEntry edgePaint; // null = no synthetic paint rule
    }

    [Serializable]
    sealed class EdgePaintEntry
    {
        public float r, g, b, opacity;
    }
}
