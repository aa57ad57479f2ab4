/*
 * Holds the shared colours, size floors and helpers for a combat HUD. It moves object trees onto a
 * named render layer and works out how much to scale a world-space element so it keeps a minimum
 * share of the screen height. It also builds outlined text labels from three stacked TextMeshPro
 * layers: shadow, stroke and face. StrokedLabel creates the layers through Layer and wraps them in
 * a Label, which keeps all three in step and shrinks the font to fit a width.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Syretec.VoteCombat.UI;

namespace Syretec.VoteCombat.Stage
{
    public static class VoteCombatHudStyle
    {
        public const string HudLayerName = "VoteCombatHud";
        public const float ShadowAlpha = 0.32f;
        public const float PopNumeralFloor = 0.045f;
        public const float PlaqueFloor = 0.05f;
        public const float ShoutCapFloor = 0.036f;
        public static readonly Color Ink = new Color32(43, 0, 0, 255);
        public static readonly Color Cream = new Color32(255, 249, 235, 255);
        public static readonly Color Gold = new Color32(242, 178, 51, 255);
        public static readonly Color Red = new Color32(224, 58, 58, 255);
        public static readonly Color HealGreen = new Color32(108, 208, 94, 255);
        public static readonly Color Fizzle = new Color32(201, 191, 174, 255);

        public static void OnHudLayer(GameObject root)
        {
            // NameToLayer returns -1 for an undefined layer name, so the method does nothing
            // rather than assigning an invalid layer.
            int layer = LayerMask.NameToLayer(HudLayerName);
            if (root == null || layer < 0)
            {
                return;
            }
            // Passing true includes inactive descendants, so children that are enabled later are
            // already on the HUD layer.
            foreach (Transform node in root.GetComponentsInChildren<Transform>(true))
            {
                node.gameObject.layer = layer;
            }
        }

        /// <summary>
        /// Returns the scale factor that makes an object of worldHeight fill at least screenShare
        /// of the viewport height, clamped to [1, maxScale]. For example, with a 60° field of view
        /// at depth 10, the viewport is 2·10·tan30° ≈ 11.55; a height of 0.5 gives a sliver of ≈
        /// 0.0433, and a share of 0.045 gives ≈ 1.04.
        /// </summary>
        public static float ScreenFloorScale(Camera camera, Vector3 world, float worldHeight, float screenShare, float maxScale = 4f)
        {
            if (camera == null || worldHeight <= 0f || screenShare <= 0f)
            {
                return 1f;
            }
            // Depth is measured along the camera's forward axis, not as straight-line distance,
            // because perspective frustum height grows with that depth.
            float distance = Vector3.Dot(world - camera.transform.position, camera.transform.forward);
            // Points behind or nearly at the camera get no scaling.
            if (distance <= 0.01f)
            {
                return 1f;
            }
            float viewport = camera.orthographic
                ? 2f * camera.orthographicSize
                : 2f * distance * Mathf.Tan(0.5f * camera.fieldOfView * Mathf.Deg2Rad);
            float sliver = worldHeight / Mathf.Max(0.0001f, viewport);
            return Mathf.Clamp(screenShare / Mathf.Max(0.00001f, sliver), 1f, maxScale);
        }

        /// <summary>
        /// Gives the world-space height of the full viewport at the point's depth. Unlike
        /// ScreenFloorScale, it clamps a tiny or negative depth to 0.01 instead of returning early.
        /// </summary>
        public static float WorldPerViewport(Camera camera, Vector3 world)
        {
            if (camera == null)
            {
                return 1f;
            }
            if (camera.orthographic)
            {
                return 2f * camera.orthographicSize;
            }
            float distance = Mathf.Max(0.01f, Vector3.Dot(world - camera.transform.position, camera.transform.forward));
            return 2f * distance * Mathf.Tan(0.5f * camera.fieldOfView * Mathf.Deg2Rad);
        }

        public static TMP_FontAsset NumeralFont(VoteCombatUiKit kit)
        {
            return kit != null && kit.DisplayFont != null ? kit.DisplayFont : TMP_Settings.defaultFontAsset;
        }

        public static Label StrokedLabel(
            string name,
            RectTransform parent,
            TMP_FontAsset font,
            float size,
            Color face,
            float strokeDilate,
            Vector2 shadowOffset)
        {
            RectTransform root = VoteCombatUiFactory.Rect(name, parent);
            // UGUI draws siblings in creation order, so the shadow is created first and ends up at
            // the back, with the face drawn on top.
            TextMeshProUGUI shadow = Layer("Shadow", root, font, size, new Color(Ink.r, Ink.g, Ink.b, ShadowAlpha));
            shadow.rectTransform.anchoredPosition = shadowOffset;
            TextMeshProUGUI stroke = Layer("Stroke", root, font, size, Ink);
            TextMeshProUGUI faceLayer = Layer("Face", root, font, size, face);
            // Only the shadow and stroke get the dilated material, which thickens their glyphs
            // behind the undilated face so they show as an outline.
            TmpFontMaterials.Apply(shadow, font, strokeDilate, 0f);
            TmpFontMaterials.Apply(stroke, font, strokeDilate, 0f);
            return new Label(root, faceLayer, stroke, shadow, size);
        }

        private static TextMeshProUGUI Layer(string name, RectTransform parent, TMP_FontAsset font, float size, Color color)
        {
            TextMeshProUGUI layer = VoteCombatUiFactory.Text(
                name,
                parent,
                font,
                size,
                color,
                TextAlignmentOptions.Midline,
                raycast: false);
            // Without wrapping, GetPreferredValues in SetText measures the text as a single line,
            // which the width fitting relies on.
            layer.textWrappingMode = TextWrappingModes.NoWrap;
            layer.extraPadding = true;
            VoteCombatUiFactory.Stretch(layer.rectTransform);
            return layer;
        }

        public sealed class Label
        {
            private readonly float maxSize;
            /// <summary>
            /// A value of zero or less disables width fitting.
            /// </summary>
            private float fitWidth;

            public Label(RectTransform root, TextMeshProUGUI face, TextMeshProUGUI stroke, TextMeshProUGUI shadow, float maxSize)
            {
                Root = root;
                Face = face;
                Stroke = stroke;
                Shadow = shadow;
                this.maxSize = maxSize;
            }

            public RectTransform Root { get; }
            public TextMeshProUGUI Face { get; }
            public TextMeshProUGUI Stroke { get; }
            public TextMeshProUGUI Shadow { get; }
            public string Text => Face != null ? Face.text : string.Empty;

            public void SetSpacing(float value)
            {
                foreach (TextMeshProUGUI layer in Layers())
                {
                    layer.characterSpacing = value;
                }
            }

            public void SetRichText(bool on)
            {
                foreach (TextMeshProUGUI layer in Layers())
                {
                    layer.richText = on;
                }
            }

            public void SetExtraPadding(bool on)
            {
                foreach (TextMeshProUGUI layer in Layers())
                {
                    layer.extraPadding = on;
                }
            }

            public void SetFitWidth(float width)
            {
                fitWidth = width;
            }

            public void SetText(string value)
            {
                value = value ?? string.Empty;
                // An unchanged string returns early. A later SetFitWidth call therefore has no
                // effect until the text itself changes.
                if (Face.text == value)
                {
                    return;
                }

                float size = maxSize;
                foreach (TextMeshProUGUI layer in Layers())
                {
                    // Every layer is reset to maxSize before measuring, so the measured width is
                    // taken at full size.
                    layer.fontSize = maxSize;
                    layer.text = value;
                }
                if (fitWidth > 0f && value.Length > 0)
                {
                    float width = Face.GetPreferredValues(value).x;
                    if (width > fitWidth)
                    {
                        // Shrinks the font in proportion to the overflow, with a floor of 8. For
                        // example, maxSize 40, fitWidth 200 and a measured width of 250 give a
                        // size of 32.
                        size = Mathf.Max(8f, maxSize * fitWidth / width);
                    }
                }
                foreach (TextMeshProUGUI layer in Layers())
                {
                    layer.fontSize = size;
                }
            }

            public void SetFaceColor(Color color)
            {
                // Only the face is recoloured; the stroke and shadow stay Ink.
                Face.color = color;
            }

            public void SetAlpha(float alpha)
            {
                Face.alpha = alpha;
                Stroke.alpha = alpha;
                // The shadow keeps its base opacity ratio, so an alpha of 0.5 gives the shadow
                // 0.16.
                Shadow.alpha = alpha * ShadowAlpha;
            }

            private TextMeshProUGUI[] Layers()
            {
                // Builds a new array on each call, in back-to-front order.
                return new[] { Shadow, Stroke, Face };
            }
        }
    }
}
