/// <summary>
/// Player-controlled age-appropriateness setting for AI generation.
///
/// Wire form uses camelCase (<see cref="ContentRatingExtensions.ToWireValue"/>) so the
/// .NET PascalCase enum names don't leak into wire data.
/// </summary>
public enum ContentRating
{
    /// <summary>
    /// Integer values are persisted through FromInt, so reordering these members changes what
    /// stored ints mean.
    /// </summary>
    AnythingGoes,
    Moderate,
    FamilyFriendly
}

public static class ContentRatingExtensions
{
    /// <summary>
    /// Wire-form string. Stable across renames in C#
    /// — don't drive wire / save / DTO fields off <c>ToString()</c>, use this.
    /// </summary>
    public static string ToWireValue(this ContentRating rating) => rating switch
    {
        ContentRating.Moderate        => "moderate",
        ContentRating.FamilyFriendly  => "familyFriendly",
        _                             => "anythingGoes"
    };

    /// <summary>
    /// Localization key for the rating's display label.
    /// </summary>
    public static string LocalizationKey(this ContentRating rating) => rating switch
    {
        ContentRating.Moderate        => "settings.contentRatingModerate",
        ContentRating.FamilyFriendly  => "settings.contentRatingFamilyFriendly",
        _                             => "settings.contentRatingAnythingGoes"
    };

    /// <summary>
    /// Maps a raw integer back to a <see cref="ContentRating"/>. Returns
    /// <c>AnythingGoes</c> for any out-of-range value.
    /// </summary>
    public static ContentRating FromInt(int raw) =>
        System.Enum.IsDefined(typeof(ContentRating), raw) ? (ContentRating)raw : ContentRating.AnythingGoes;

    /// <summary>
    /// Canonical iteration order.
    /// </summary>
    public static readonly ContentRating[] All = new[]
    {
        ContentRating.AnythingGoes,
        ContentRating.Moderate,
        ContentRating.FamilyFriendly
    };
}
