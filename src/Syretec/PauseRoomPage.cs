using DG.Tweening;
using Syretec.HostUi;
using UnityEngine;
using UnityEngine.UI;

namespace Syretec
{
    /// <summary>The room half of the pause page: the join line, the room code (or its mask with a caption) and the turn
    /// count. When the page opens, the code's ticket is stamped down and four small stars puff off it. The lines follow
    /// the locale live.
    /// </summary>
    public sealed class PauseRoomPage : MonoBehaviour
    {
        #region fields

        [Tooltip("Join line, site, the Room Code line and the code's ticket: shown with a code (or its mask).")]
        [SerializeField] private RectTransform codeBlock;
        [Tooltip("The join line (set here: a one- or two-letter word never ends one of its lines).")]
        [SerializeField] private TMPro.TMP_Text join;
        [SerializeField] private TMPro.TMP_Text code;
        [Tooltip("Under the masked ticket while the host hides the code: the setting that hides it, in the muted ink (set here).")]
        [SerializeField] private TMPro.TMP_Text hiddenCaption;
        [Tooltip("The code's ticket (her Small Page laid on the page askew): stamped on as the book opens.")]
        [SerializeField] private RectTransform ticket;
        [Tooltip("Four of her small stars at the ticket's corners: they puff off as it lands.")]
        [SerializeField] private RectTransform puff;
        [Tooltip("The TURNS caps and the count beside her sand clock.")]
        [SerializeField] private GameObject turns;
        [SerializeField] private TMPro.TMP_Text turnCount;

        #endregion

        #region texts

        public const string JoinKey = "pauseMenu.joinAt";
        public const string RoomCodeKey = "pauseMenu.roomCode";

        /// <summary>The game settings' HIDE GAME CODE label: the caption's first part under the mask.</summary>
        public const string HideCodeSettingKey = "settings.hideGameCode";

        /// <summary>One dot per masked character: the code itself is never shown while hidden.</summary>
        public const char MaskDot = '•';

        /// <summary>The full-width colon used by CJK scripts.</summary>
        private const char WideColon = '：';

        /// <summary>The text shown in place of a hidden code.</summary>
        public static readonly string MaskedCode = string.Join(" ", new string(MaskDot, 4).ToCharArray());

        /// <summary>Joins every one- or two-letter word to the next one with a no-break space, so a wrapped line never
        /// ends on such a word.</summary>
        public static string KeepShortWordsWithTheNext(string line)
        {
            // A null or empty line is returned as it came, so a missing translation passes through
            // unchanged.
            if (string.IsNullOrEmpty(line))
            {
                return line;
            }

            // Splitting on single spaces keeps runs of spaces as empty words; those are never
            // glued, so the original spacing survives.
            var words = line.Split(' ');
            var kept = new System.Text.StringBuilder(line.Length);
            for (var i = 0; i < words.Length; i++)
            {
                kept.Append(words[i]);
                // No separator after the last word, so the output is never longer than the input.
                if (i == words.Length - 1)
                {
                    break;
                }

                kept.Append(words[i].Length > 0 && words[i].Length <= 2 ? KeepWithNext : ' ');
            }

            return kept.ToString();
        }

        #endregion

        #region caption (the hidden code)

        /// <summary>The caption under the mask: the setting, then its state, joined the way the locale's room code line
        /// ends (the full-width colon, the ASCII colon with its own spacing, or ": " otherwise).</summary>
        public static string HiddenCaption(string setting, string state, string roomCodeLine)
        {
            // Trailing whitespace is ignored so the last visible character decides the style; a
            // null line counts as empty and falls through to ": ".
            var script = (roomCodeLine ?? string.Empty).TrimEnd();
            var separator = script.Length > 0 ? script[script.Length - 1] : '\0';
            if (separator == WideColon)
            {
                return setting + WideColon + state;
            }

            if (separator != ':')
            {
                return setting + ": " + state;
            }

            // Keep the whitespace the locale puts before its colon.
            var drop = script.Length - 1;
            // Walks back over the whitespace before the colon: a line ending " :" yields "Setting
            // : On", one ending ":" yields "Setting: On".
            while (drop > 0 && char.IsWhiteSpace(script[drop - 1]))
            {
                drop--;
            }

            return setting + script.Substring(drop) + " " + state;
        }

        #endregion

        #region state

        [Tooltip("How far the code block rises while the caption hangs under its ticket over TURNS, so the caption keeps its air over them (reference px).")]
        [SerializeField] private float liftForCaption = 22f;

        [Tooltip("How far it rises with nothing under it (the lobby, a run with no turn counter): the caption's line stands where the page's printed curve has swept clear right of its end, and the block still shares the left page's centre (reference px).")]
        [SerializeField] private float liftForCaptionAlone = 30f;

        [Tooltip("How far the code block drops when nothing is under it (the lobby, a run with no turn counter), to the page's middle (reference px).")]
        [SerializeField] private float dropWithoutTurns = 56f;

        private PauseContext shown;

        private void OnEnable()
        {
            // Subscribed only while enabled, so a disabled page never refreshes into a stale
            // layout.
            Localization.OnLocaleChanged += Refresh;
        }

        private void OnDisable()
        {
            Localization.OnLocaleChanged -= Refresh;
            // Completing rather than just killing leaves the ticket at its rest pose and the stars
            // hidden when the page closes mid-stamp.
            stamp?.Kill(true);
        }

        public void Show(PauseContext context, bool opening = false)
        {
            shown = context;
            Refresh();
            if (opening)
            {
                Stamp();
            }
        }

        /// <summary>The running stamp sequence, or null once it is no longer active.</summary>
        public Sequence Stamping => stamp != null && stamp.IsActive() ? stamp : null;

        #endregion

        #region stamp (the opening motion)

        /// <summary>
        /// NaN marks "not yet captured": the ticket's authored tilt and position are read once, on
        /// the first stamp, and reused after.
        /// </summary>
        private float tilt = float.NaN;
        private Vector2 rest = new Vector2(float.NaN, float.NaN);

        public const float StampDelay = 0.22f;
        public const float StampDuration = 0.2f;
        public const float StampScale = 0.96f;
        private const float StampDrop = 22f;
        private const float StampTwist = -6f;
        private const float StampShadowFrom = 19f;
        private const float StampShadowTo = 5f;
        private const float PuffDuration = 0.32f;
        private const float PuffReach = 18f;
        private const float PuffSpin = 40f;

        private Sequence stamp;

        private void Stamp()
        {
            // A stamp still running is completed first, so the rest pose is never captured from a
            // ticket that is still moving.
            stamp?.Kill(complete: true);
            if (ticket == null)
            {
                return;
            }

            tilt = float.IsNaN(tilt) ? ticket.localEulerAngles.z : tilt;
            // Captured before any offset is applied; reading it later would bake the drop into the
            // rest position.
            rest = float.IsNaN(rest.x) ? ticket.anchoredPosition : rest;
            Puff(0f);
            var shadow = ticket.GetComponentInChildren<HostDropShadow>();
            // With motion off or the block hidden, the ticket is left at rest and only the stars
            // are cleared.
            if (!HostUiMotion.Enabled || !codeBlock.gameObject.activeInHierarchy)
            {
                return;
            }

            ticket.localScale = Vector3.one * StampScale;
            ticket.localRotation = Quaternion.Euler(0f, 0f, tilt + StampTwist);
            ticket.anchoredPosition = rest + new Vector2(0f, StampDrop);
            if (shadow != null)
            {
                shadow.Drop = new Vector2(0f, -StampShadowFrom);
            }

            // Unscaled time so the stamp plays while the game is paused; linked to the object so
            // it dies with it.
            stamp = DOTween.Sequence().SetUpdate(true).SetLink(gameObject)
                .Insert(StampDelay, ticket.DOScale(1f, StampDuration).SetEase(Ease.OutCubic))
                .Insert(StampDelay, ticket.DOAnchorPos(rest, StampDuration, false).SetEase(Ease.OutBack, 1.6f))
                .Insert(StampDelay, ticket.DOLocalRotate(new Vector3(0f, 0f, tilt), StampDuration).SetEase(Ease.OutBack, 1.6f))
                .Insert(0.34f, DOVirtual.Float(0f, 1f, PuffDuration, Puff).SetEase(Ease.OutCubic))
                .OnComplete(() => Puff(0f));
            if (shadow != null)
            {
                stamp.Insert(StampDelay, DOVirtual.Float(StampShadowFrom, StampShadowTo, StampDuration,
                    drop => shadow.Drop = new Vector2(0f, -drop)).SetEase(Ease.OutCubic));
            }
        }

        /// <summary>u runs 0..1: the four stars move out from the ticket's corners, spin away, and go out.</summary>
        private void Puff(float u)
        {
            if (puff == null)
            {
                return;
            }

            // Alpha is zero at both ends and peaks at u = 0.5, so the stars are invisible before
            // and after the puff.
            var alpha = u <= 0f || u >= 1f ? 0f : Mathf.Sin(Mathf.PI * u);
            foreach (RectTransform star in puff)
            {
                // A star's anchor at a corner gives a direction of ±1 on each axis, e.g. anchor
                // (1,0) gives (1,-1).
                var direction = star.anchorMin * 2f - Vector2.one;
                star.anchoredPosition = direction * (PuffReach * u);
                // Multiplying the signs makes diagonal corners spin the same way and adjacent ones
                // opposite.
                star.localRotation = Quaternion.Euler(0f, 0f, PuffSpin * u * (direction.x * direction.y));
                star.localScale = Vector3.one * Mathf.Lerp(0.5f, 1f, u);
                var graphic = star.GetComponent<Graphic>();
                if (graphic != null)
                {
                    graphic.color = new Color(graphic.color.r, graphic.color.g, graphic.color.b, alpha);
                }
            }
        }

        #endregion

        #region refresh

        private const char KeepWithNext = '\u00A0';

        /// <summary>Lays out the code block and sets the join line, the code (or its mask and caption) and the turn count.</summary>
        private void Refresh()
        {
            var context = shown;
            // Refresh runs on every locale change too, so it rebuilds from the last context rather
            // than taking one.
            codeBlock.gameObject.SetActive(context.HasCode);
            var turnsDrop = context.ShowsTurns ? 0f : dropWithoutTurns;
            // The lift applies only under the mask, where the caption needs room; an unmasked code
            // sits at the turns-adjusted height alone.
            var lift = !context.CodeHidden ? 0f
                : context.ShowsTurns ? liftForCaption
                : liftForCaptionAlone;
            // Lift and drop combine: hidden with no turns gives 30 - 56 = -26 with the defaults.
            codeBlock.anchoredPosition = new Vector2(0f, lift - turnsDrop);
            if (join != null)
            {
                join.text = KeepShortWordsWithTheNext(Localization.T(JoinKey));
            }

            // While hidden, the mask replaces the code, so the code never reaches the text; a null
            // code shows as empty.
            code.text = context.CodeHidden ? MaskedCode : context.RoomCode ?? string.Empty;
            hiddenCaption.gameObject.SetActive(context.CodeHidden);
            if (context.CodeHidden)
            {
                hiddenCaption.text = HiddenCaption(Localization.T(HideCodeSettingKey), Localization.T("common.on"),
                    Localization.T(RoomCodeKey));
            }

            turns.SetActive(context.ShowsTurns);
            if (context.ShowsTurns)
            {
                turnCount.text = Localization.T("prompt.turnCount",
                    ("current", context.TurnsTaken.ToString()), ("limit", context.TurnLimit.ToString()));
            }
        }

        #endregion
    }
}
