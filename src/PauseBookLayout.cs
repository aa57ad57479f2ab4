using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The pause book's place on the screen: the book, the banner, the prompt rail
/// under the book's foot, the pool and cast shadow around it, and the dim's
/// strength per mode.
///
/// Everything is authored on the 1080px band: at 1080 the pieces sit where
/// they were placed; on a taller canvas the book and the banner move down by
/// half the extra height, and the rail, pool and cast follow the book.
/// </summary>
public sealed class PauseBookLayout : MonoBehaviour {
    /// <summary>The authored band height; the pieces below are placed at this one.</summary>
    public const float ReferenceHeight = 1080f;

    [SerializeField] private RectTransform book;
    [SerializeField] private RectTransform banner;
    [Tooltip("The one prompt rail: its top this far over the book's foot.")]
    [SerializeField] private RectTransform rail;
    [Tooltip("The scrim's flat umber.")]
    [SerializeField] private Image dim;
    [SerializeField] private Image vignette;
    [Tooltip("The left page's column of items (anchored at the page's top left).")]
    [SerializeField] private RectTransform items;
    [Tooltip("The soft umber pool the book stands in (a child of the scrim, so it fades in with it).")]
    [SerializeField] private RectTransform pool;
    [Tooltip("The book's cast shadow on the room under its foot (a child of the scrim).")]
    [SerializeField] private RectTransform cast;
    [Tooltip("The room's lights through the dim: the tavern's bulbs, or a run's torches.")]
    [SerializeField] private PauseLightWindows lights;
    [SerializeField] private float bookTop = 150f;
    [SerializeField] private float bannerCentre = 150f;
    [SerializeField] private float height = 560f;
    [SerializeField] private float railOverFoot = 10f;
    // The column's top, per mode: four items in a run, three in the lobby.
    // Reference px.
    [Tooltip("The column's top under the book's top edge in a run (four items), and in the lobby (three) (reference px).")]
    [SerializeField] private float runItemsTop = 103f;
    [SerializeField] private float lobbyItemsTop = 145f;
    [SerializeField] [Range(0f, 1f)] private float runDim = 0.50f;
    [SerializeField] [Range(0f, 1f)] private float lobbyDim = 0.52f;
    // The dim's vignette, per mode.
    [SerializeField] [Range(0f, 1f)] private float runVignette = 0.34f;
    [SerializeField] [Range(0f, 1f)] private float lobbyVignette = 0.30f;
    // The pool's size (shares of the book's) and how far its centre sits
    // under the book's centre, and the cast shadow's width (share of the
    // book's), height and the centre's drop. Reference px.
    [Tooltip("The pool's size (shares of the book's) and how far its centre sits under the book's centre (reference px).")]
    [SerializeField] private Vector3 poolShare = new Vector3(1.44f, 1.56f, 40f);
    [Tooltip("The cast shadow's width (share of the book's), height, and its centre under the book's foot (reference px).")]
    [SerializeField] private Vector3 castShare = new Vector3(1.4f, 220f, 50f);

    public float Foot { get; private set; }
    private PauseContext shown;

    /// <summary>
    /// Re-lays out on a resize with the last context, so a new screen height moves the pieces.
    /// </summary>
    private void OnRectTransformDimensionsChange() {
        if (isActiveAndEnabled) Apply(shown);
    }

    /// <summary>
    /// Places every piece for the given context and remembers it for later resizes.
    /// </summary>
    public void Apply(PauseContext context) {
        shown = context;
        // The shift comes from this object's own rect height. At 1440 it is (1440 - 1080) / 2 =
        // 180, so the book top goes from 150 to 330 and the foot to 890.
        float shift = BandShift(((RectTransform)transform).rect.height);
        float top = bookTop + shift;
        // Foot is measured down from the top edge, in the same units as the anchored positions.
        Foot = top + height;
        if (book != null) {
            book.anchoredPosition = new Vector2(book.anchoredPosition.x, -top);
            book.sizeDelta = new Vector2(book.sizeDelta.x, height);
            float w = book.sizeDelta.x;
            // The pool is centred under the book's middle. With defaults and no shift: 150 + 280 +
            // 40 = 470 down, and 1.56 × 560 ≈ 874 tall.
            Place(pool, -(top + height * 0.5f + poolShare.z),
                new Vector2(w * poolShare.x, height * poolShare.y));
            // The cast's width follows the book, but its height stays a fixed 220, centred 50
            // under the foot.
            Place(cast, -(Foot + castShare.z), new Vector2(w * castShare.x, castShare.y));
        }
        if (rail != null) {
            // The rail's top sits railOverFoot above the foot, overlapping the book slightly.
            rail.anchoredPosition = new Vector2(rail.anchoredPosition.x, -(Foot - railOverFoot));
        }
        if (items != null) {
            // The column's top is not shifted, because it is placed relative to the page it sits
            // on.
            items.anchoredPosition = new Vector2(items.anchoredPosition.x,
                -(context.InLobby ? lobbyItemsTop : runItemsTop));
        }
        if (banner != null) {
            banner.anchoredPosition = new Vector2(banner.anchoredPosition.x,
                -(bannerCentre + shift));
        }
        SetAlpha(dim, context.InLobby ? lobbyDim : runDim);
        SetAlpha(vignette, context.InLobby ? lobbyVignette : runVignette);
        if (lights != null) lights.Apply(context);
    }

    private static void SetAlpha(Graphic graphic, float alpha) {
        if (graphic == null) return;
        Color color = graphic.color;
        color.a = alpha;
        graphic.color = color;
    }

    private static void Place(RectTransform piece, float y, Vector2 size) {
        if (piece == null) return;
        // Anchors at the top centre so that negative y counts down from the canvas top, like the
        // book.
        piece.anchorMin = piece.anchorMax = new Vector2(0.5f, 1f);
        piece.pivot = new Vector2(0.5f, 0.5f);
        piece.anchoredPosition = new Vector2(0f, y);
        piece.sizeDelta = size;
    }

    /// <summary>How far the pieces move down on a canvas this tall: half its height over the band, never negative.</summary>
    public static float BandShift(float canvasHeight) {
        return Mathf.Max(0f, (canvasHeight - ReferenceHeight) * 0.5f);
    }
}
