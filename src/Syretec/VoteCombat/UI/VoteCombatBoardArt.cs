using TMPro;
using UnityEngine;

namespace Syretec.VoteCombat.UI
{
  /// <summary>
  /// The hand-inked plaques and medallions for the Vote Combat board
  /// (UI ELEMENTS ALBABG 2: BarFinal + UI ELEMENTS ALBABG: Balloon, Book),
  /// sliced by tools/make_board_art.py from the unadulterated originals into
  /// the asset folder root. Everything is meant to be shown untinted: the art
  /// keeps its own ink, cream and gold. Pieces that grow (the wood plaque,
  /// the order ribbon) are 9-slice sprites with their corner art left intact.
  /// </summary>
  [CreateAssetMenu(fileName = nameof(VoteCombatBoardArt), menuName = "Syretec/VoteCombat/Board Art")]
  public sealed class VoteCombatBoardArt : ScriptableObject
  {
    [Header("Plaques (UI ELEMENTS ALBABG 2: BarFinal)")]
    [Tooltip("Box 1: the wood-capped cream plaque (9-slice).")]
    [SerializeField] Sprite plaqueWood;
    [Tooltip("Mini Box without its pendant: the notched ribbon (9-slice).")]
    [SerializeField] Sprite ribbonBody;

    [Header("UI ELEMENTS ALBABG: Balloon, Book")]
    [Tooltip("The gold-ringed cream disc every order number sits on.")]
    [SerializeField] Sprite medallionDisc;
    [Tooltip("A four-point gold sparkle.")]
    [SerializeField] Sprite sparkle;

    [Header("Card silhouettes (white; the frames' 9-slice at half size) and the soft shadow (9-slice)")]
    [SerializeField] Sprite cardSilhouettePlayers;
    [SerializeField] Sprite cardSilhouetteEnemies;
    [SerializeField] Sprite softShadow;

    [Header("Column headers (UI/VoteCombat/Banner*.png re-inked maroon)")]
    [SerializeField] Sprite headerLight;
    [SerializeField] Sprite headerDark;

    [Header("The docked card's pins")]
    [Tooltip("One of the wood bar's brass pins: the docked card hangs on two.")]
    [SerializeField] Sprite pin;

    [Header("Card shadows, unlit medallion, Cyrillic lettering")]
    [Tooltip("The party card frame's silhouette blurred (padded by Card Shadow Pad): its drop shadow on the torn edge (9-slice).")]
    [SerializeField] Sprite cardShadowPlayers;
    [Tooltip("The enemy card frame's silhouette blurred (padded by Card Shadow Pad): its drop shadow on the torn edge (9-slice).")]
    [SerializeField] Sprite cardShadowEnemies;
    /// <summary>
    /// Must match the pixel padding baked into the card shadow sprites, or the placed shadows come
    /// out offset or wrongly sized.
    /// </summary>
    [Tooltip("The card shadows' padding around the silhouette, in their own pixels (make_board_art.py SHADOW_PAD).")]
    [SerializeField] float cardShadowPad = 60f;
    [Tooltip("The order medallion with its gold painted paper-cream: a card that will not play.")]
    [SerializeField] Sprite medallionDiscCream;
    [Tooltip("A hand-lettered display face with Cyrillic (ARCO, the game's menus' lettering): the board's display words in Russian and Ukrainian in place of the thin system fallback.")]
    [SerializeField] TMP_FontAsset cyrillicLettering;

    [Header("Drop shadows (each piece's own silhouette blurred, white, padded by Piece Shadow Pad; 9-slice)")]
    [SerializeField] Sprite headerShadow;
    [SerializeField] Sprite plaqueWoodShadow;
    [SerializeField] Sprite ribbonShadow;
    /// <summary>
    /// Must match the padding baked into the header, plaque and ribbon shadows; ShadowRatioFor
    /// subtracts it twice from the shadow's height.
    /// </summary>
    [Tooltip("The piece shadows' padding around their silhouette, in their own pixels (make_board_art.py PIECE_SHADOW_PAD).")]
    [SerializeField] float pieceShadowPad = 40f;

    [Header("The docked card's cord")]
    [Tooltip("A two-ply twine: the docked card hangs on two from the top of the screen.")]
    [SerializeField] Sprite cord;

    [Header("Small ribbon and dark plaque")]
    [Tooltip("The ribbon re-inked heavier for its small uses (the ghost tag, \"Up next\"): its line lands on the headers' pen (9-slice).")]
    [SerializeField] Sprite ribbonSmall;
    [Tooltip("The wood-capped plaque with its cream painted Alba's flat enemy-card charcoal: the room code and the docked corner chips, quiet, in cream lettering (9-slice).")]
    [SerializeField] Sprite plaqueWoodDark;

    [Header("Hand-drawn order badges")]
    [Tooltip("The order number's badge, lit: Alba's gold ring inside one swelling maroon outline, hand-wobbled (make_board_art.py medallion_badges).")]
    [SerializeField] Sprite medallionBadge;
    [Tooltip("The order number's badge, unlit (a card not armed yet): the same silhouette in paper cream with one hand-drawn inner line.")]
    [SerializeField] Sprite medallionBadgeRest;

    public float PieceShadowPad => pieceShadowPad;

    /// <summary>The drop shadow for a piece silhouette sprite (matched by
    /// asset, so any call site that draws one of these pieces gets its
    /// shadow); null when the sprite has none.</summary>
    public Sprite ShadowFor(Sprite piece)
    {
      // A missing piece returns no shadow.
      if (piece == null)
      {
        return null;
      }
      // Matched by sprite reference, so both the light and dark variants of a piece share one
      // shadow asset; any sprite not listed here returns null.
      if (piece == headerLight || piece == headerDark)
      {
        return headerShadow;
      }
      if (piece == plaqueWood || piece == plaqueWoodDark)
      {
        return plaqueWoodShadow;
      }
      if (piece == ribbonBody || piece == ribbonSmall)
      {
        return ribbonShadow;
      }
      return null;
    }

    /// <summary>The shadow's height over the piece's (width is the same: the
    /// width-locked bands the boards use resize identically); 1 without one.</summary>
    public float ShadowRatioFor(Sprite piece)
    {
      Sprite shadow = ShadowFor(piece);
      // Without a shadow, or for a zero-height piece, the ratio is 1, which also avoids dividing
      // by zero.
      return shadow == null || piece.rect.height <= 0f
        ? 1f
        : (shadow.rect.height - 2f * pieceShadowPad) / piece.rect.height;
    }
    public Sprite CardShadowPlayers => cardShadowPlayers;
    public Sprite CardShadowEnemies => cardShadowEnemies;
    public float CardShadowPad => cardShadowPad;
    public Sprite MedallionDiscCream => medallionDiscCream;
    public TMP_FontAsset CyrillicLettering => cyrillicLettering;
    public Sprite PlaqueWoodDark => plaqueWoodDark;
    public Sprite MedallionBadge => medallionBadge;
    public Sprite MedallionBadgeRest => medallionBadgeRest;

    /// <summary>The party card frame's shadow on the docked torn edge, or the
    /// enemy card's.</summary>
    public Sprite CardShadowFor(bool enemy) => enemy ? cardShadowEnemies : cardShadowPlayers;
    public Sprite PlaqueWood => plaqueWood;
    public Sprite RibbonBody => ribbonBody;
    public Sprite MedallionDisc => medallionDisc;
    public Sprite Sparkle => sparkle;
    public Sprite CardSilhouettePlayers => cardSilhouettePlayers;
    public Sprite CardSilhouetteEnemies => cardSilhouetteEnemies;
    public Sprite SoftShadow => softShadow;
    public Sprite HeaderLight => headerLight;
    public Sprite HeaderDark => headerDark;
    public Sprite Pin => pin;
    public Sprite HeaderShadow => headerShadow;
    public Sprite Cord => cord;
    public Sprite RibbonSmall => ribbonSmall;

    [Header("Colours")]
    [Tooltip("The one outline ink every board element shares (the cards' maroon line colour).")]
    [SerializeField] Color ink = new Color32(43, 13, 13, 255);
    [Tooltip("A medallion of a card that does not play (greyed paper, never see-through).")]
    [SerializeField] Color muted = new Color32(168, 162, 152, 255);
    [Tooltip("Every board shadow (offset down, blurred).")]
    [SerializeField] Color shadow = new Color(0.165f, 0.078f, 0.063f, 0.45f);
    public Color Ink => ink;
    public Color Muted => muted;
    public Color Shadow => shadow;
  }
}
