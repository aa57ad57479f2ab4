/// <summary>
/// Four kinds of wall decoration, from vines to banners.
/// </summary>
public enum WallDecorationType
{
    Vines,
    Torches,
    WantedPosters,
    Banners
}
