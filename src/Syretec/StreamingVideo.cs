using UnityEngine;

namespace Syretec
{
    /// <summary>Builds absolute URLs to video files under the streaming assets folder.</summary>
    public static class StreamingVideo
    {
        /// <summary>The folder under the streaming assets path that holds the videos.</summary>
        public const string Root = "Video";

        /// <summary>The Lion's Labyrinth intro video, relative to the streaming assets path.</summary>
        public const string LionsLabyrinthIntro = Root + "/LionsLabyrinth/LionsLabyrinthIntro.mp4";

        /// <summary>The absolute URL for a relative video path -
        /// <c>{Application.streamingAssetsPath}/{relativePath}</c>.</summary>
        public static string Url(string relativePath)
        {
            return Url(Application.streamingAssetsPath, relativePath);
        }

        /// <inheritdoc cref="Url(string)"/>
        /// <remarks>Normalizes backslashes to forward slashes and joins exactly one slash between
        /// base and relative path.</remarks>
        public static string Url(string streamingAssetsPath, string relativePath)
        {
            // A null base becomes empty, which gives a root-relative "/path".
            var assets = (streamingAssetsPath ?? string.Empty).Replace('\\', '/').TrimEnd('/');
            // Only one separator slash survives: for example "C:\A\" and "/Video/x.mp4" give
            // "C:/A/Video/x.mp4".
            var path = (relativePath ?? string.Empty).Replace('\\', '/').TrimStart('/');
            return assets + "/" + path;
        }

        /// <summary>The full-HD render size used when a video's dimensions are zero -
        /// see <see cref="RenderSize"/>.</summary>
        public static readonly Vector2Int FallbackRenderSize = new Vector2Int(1920, 1080);

        /// <summary>Resolves the render target size for a video: its native width/height when both
        /// are non-zero, otherwise <see cref="FallbackRenderSize"/>.</summary>
        public static Vector2Int RenderSize(uint width, uint height)
        {
            // Either side being zero counts as unknown, because a zero-area target cannot be
            // created.
            return width == 0 || height == 0
                ? FallbackRenderSize
                : new Vector2Int((int)width, (int)height);
        }
    }
}
