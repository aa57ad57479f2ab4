using Syretec;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Unity.VectorGraphics;
using UnityEngine;

/// <summary>
/// Static helpers that turn a player's SVG drawing into a texture or sprite. Every path through
/// here allocates GPU resources and draws sprites, so it must run on the main thread.
/// </summary>
public static class SVGHandler
{
    // Tessellation budget reserved per anchor when sizing the decimation target.
    private const int VerticesPerAnchorHeadroom = 16;

    // Geometric floor when re-fitting a shape that is still too dense: never re-shrink below a triangle.
    private const int MinAnchorsPerContour = 3;

    // Over-shrink when re-fitting so the re-tessellated shape clears the budget: each contour's vertex
    // count is not linear in its anchor target, so an estimate usually needs another pass or two.
    private const float ShapeShrinkSafety = 0.8f;

    // Re-fit passes per shape before giving up and dropping it.
    private const int MaxShapeShrinkSteps = 16;

    /// <summary>
    /// Materials are created lazily on first use and cached for the life of the domain. They are
    /// shared by every render and never destroyed here.
    /// </summary>
    private static Material s_VectorMaterial;
    private static Material s_DemultiplyMaterial;
    private static Material s_ExpandEdgesMaterial;
    private static Material s_BlendMaxMaterial;

    // Pixels per unit used when parsing the SVG and building the intermediate sprites.
    private const float ParsePixelsPerUnit = 1f;

    // Pixels per unit of the sprite handed back to callers.
    private const float SpritePixelsPerUnit = 300f;
    
    /// <summary>
    /// Generates a Unity Sprite from an SVG string synchronously.
    /// </summary>
    public static Sprite GenerateSpriteFromSVG(string svgText, int width = 1024, int height = 1024, int antiAliasing = 8)
    {
        // Generate the texture first
        Texture2D texture = GenerateTexture2DFromSVGSync(svgText, width, height, antiAliasing);
        // A null texture means a blank drawing or one whose shapes were all dropped. The warning
        // has already been logged, so callers only have to handle null.
        if (texture == null)
            return null;

        // Convert texture to sprite
        // Pivot at the center
        Sprite sprite = Sprite.Create(
            texture,
            new Rect(0, 0, texture.width, texture.height),
            new Vector2(0.5f, 0.5f),
            SpritePixelsPerUnit
        );
        
        return sprite;
    }

    // Tessellation options shared by every render.
    private static readonly VectorUtils.TessellationOptions DefaultTessellationOptions = new VectorUtils.TessellationOptions
    {
        StepDistance = 10.0f,      // distance between sampled points along a curve
        MaxCordDeviation = 0.5f,   // max distance between a curve and the line segment approximating it
        MaxTanAngleDeviation = 0.1f, // max tangent angle deviation between consecutive segments
        SamplingStepSize = 0.1f    // step size used when subdividing curves
    };

    /// <summary>
    /// Generates a Texture2D from an SVG string synchronously using Unity Vector Graphics 2D.
    /// </summary>
    /// <param name="svgText">The SVG XML content as a string.</param>
    /// <param name="width">Desired texture width in pixels.</param>
    /// <param name="height">Desired texture height in pixels.</param>
    /// <param name="antiAliasing">MSAA sample count. Supported values: 1, 2, 4, 8.</param>
    /// <returns>Texture2D with rendered SVG, or null if no geometry could be generated.</returns>
    public static Texture2D GenerateTexture2DFromSVGSync(string svgText, int width = 1024, int height = 1024, int antiAliasing = 8)
    {
        // 65535 is the default per-sprite vertex budget; it is the largest count a 16-bit sprite
        // index can address.
        return GenerateTexture2DFromSVGSync(svgText, width, height, antiAliasing, 65535);
    }

    /// <summary>Boundary overload for callers that only need the rendered texture.</summary>
    public static Texture2D GenerateTexture2DFromSVGSync(string svgText)
    {
        return GenerateTexture2DFromSVGSync(svgText, 1024, 1024, 8);
    }

    /// <summary>
    /// Throws on blank text or a non-positive size. Returns null when no geometry survives
    /// tessellation, and rethrows any other failure after logging it.
    /// </summary>
    internal static Texture2D GenerateTexture2DFromSVGSync(string svgText, int width, int height, int antiAliasing, int maxVerticesPerSprite)
    {
        if (string.IsNullOrWhiteSpace(svgText))
            throw new ArgumentException("SVG text is null or empty.", nameof(svgText));

        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "Width and height must be > 0.");

        try
        {
            // Unity sprites have a hard index ceiling, so a dense drawing is split into several sprites
            // before BuildSprite, and the sprites are composited into the one texture.
            List<VectorUtils.Geometry> geoms = TessellateForSprites(svgText, width, height, maxVerticesPerSprite, out var sceneViewport, out var droppedShapes);

            if (geoms == null)
            {
                Debug.LogWarning("[SVGHandler] There was an issue generating geometry from SVG (geoms == null).");
                return null;
            }

            if (geoms.Count == 0)
            {
                Debug.LogWarning(droppedShapes > 0
                    ? $"[SVGHandler] Every shape in the drawing was over the {maxVerticesPerSprite}-vertex sprite budget and had to be dropped; the player drew something, we could not rasterize it."
                    : "[SVGHandler] No geometry generated from SVG (player likely submitted a blank drawing).");
                return null;
            }

            var sprites = new List<Sprite>();
            try
            {
                // Each batch becomes its own sprite, so no single sprite exceeds the vertex
                // budget. All the sprites are drawn into the same render target afterwards.
                foreach (var batch in SvgSpriteBatcher.Split(geoms, maxVerticesPerSprite))
                {
                    var sprite = VectorUtils.BuildSprite(
                        batch,
                        sceneViewport,
                        ParsePixelsPerUnit,
                        VectorUtils.Alignment.Center,
                        Vector2.zero,
                        64,
                        true);

                    // The sprites built so far are still destroyed by the finally block before
                    // this early return leaves.
                    if (sprite == null)
                    {
                        Debug.LogError("[SVGHandler] VectorUtils.BuildSprite returned null.");
                        return null;
                    }
                    sprites.Add(sprite);
                }

                // Rendering materials have to be created from the main thread, and the sprites have to be drawn
                // from the main thread, so this stays on it.
                if (s_VectorMaterial == null)
                    s_VectorMaterial = CreateVectorMaterial();

                // Passing true expands edges, so the anti-aliased fringe around strokes gets
                // colour bled outward. Without it, bilinear sampling of the result would show dark
                // halos.
                var result = RenderSpritesToTexture2D(sprites, width, height, s_VectorMaterial, antiAliasing, true);
                result.filterMode = FilterMode.Bilinear;
                result.wrapMode = TextureWrapMode.Clamp;
                return result;
            }
            finally
            {
                // The sprites are only needed to draw the texture. They are destroyed whether
                // rendering succeeds or throws, and the returned texture does not depend on them.
                foreach (var sprite in sprites)
                    SyretecObjectUtil.DestroySafely(sprite);
            }
        }
        catch (Exception e)
        {
            Debug.LogError($"[SVGHandler] Error generating texture: {e.Message}");
            throw;
        }
    }

    /// <summary>
    /// Overload for callers that do not need the count of dropped shapes.
    /// </summary>
    internal static List<VectorUtils.Geometry> TessellateForSprites(string svgText, int width, int height,
        int maxVerticesPerSprite, out Rect sceneViewport)
    {
        return TessellateForSprites(svgText, width, height, maxVerticesPerSprite, out sceneViewport, out _);
    }

    // Parses and tessellates the drawing; over-long contours are thinned, and any shape that still exceeds
    // the per-sprite vertex budget after re-fitting is dropped before the geometry is handed to the batcher.
    internal static List<VectorUtils.Geometry> TessellateForSprites(string svgText, int width, int height,
        int maxVerticesPerSprite, out Rect sceneViewport, out int droppedShapes)
    {
        using (var sr = new StringReader(svgText))
        {
            SVGParser.SceneInfo sceneInfo = SVGParser.ImportSVG(sr, 0f, ParsePixelsPerUnit, width, height, true);
            sceneViewport = sceneInfo.SceneViewport;
            droppedShapes = 0;

            // Thin over-long contours before tessellating, so each contour fits within its share of the budget.
            int contourAnchorBudget = Math.Max(maxVerticesPerSprite / VerticesPerAnchorHeadroom, MinAnchorsPerContour);
            int thinnedContours = SvgContourDecimator.ThinLongContours(sceneInfo.Scene, contourAnchorBudget);

            var geometry = VectorUtils.TessellateScene(sceneInfo.Scene, DefaultTessellationOptions);
            if (geometry == null)
                return null;

            // Every geometry already fits within the per-sprite budget.
            if (geometry.All(g => SvgSpriteBatcher.VertexCount(g) <= maxVerticesPerSprite))
            {
                if (thinnedContours > 0)
                    Debug.Log($"[SVGHandler] Thinned {thinnedContours} over-long contour(s) before tessellating for the {maxVerticesPerSprite}-vertex sprite budget");
                return geometry;
            }

            // A path with more than the contour budget's worth of nodes can still overshoot the cap after
            // thinning (many contours, each softly thinnable); thin per shape until they fit, and drop the
            // shapes that cannot be brought in.
            thinnedContours += FitOversizedShapes(sceneInfo.Scene, maxVerticesPerSprite, out var unfittableShapes);

            // Re-tessellate the thinned scene.
            geometry = VectorUtils.TessellateScene(sceneInfo.Scene, DefaultTessellationOptions);
            if (geometry == null)
                return null;

            // Dropped shapes are counted on the re-tessellated output, not on the fit loop's
            // estimate. A shape the loop believed fitted can still be dropped here.
            droppedShapes = geometry.Count(g => SvgSpriteBatcher.VertexCount(g) > maxVerticesPerSprite);
            if (droppedShapes > 0)
            {
                int stillOversized = droppedShapes;
                Debug.LogWarning($"[SVGHandler] Dropping {stillOversized} shape(s) still over {maxVerticesPerSprite} vertices after thinning to {MinAnchorsPerContour} anchors ({unfittableShapes} could not be shrunk further)");
                geometry.RemoveAll(g => SvgSpriteBatcher.VertexCount(g) > maxVerticesPerSprite);
            }
            else
            {
                Debug.Log($"[SVGHandler] Thinned {thinnedContours} over-dense contour(s) to fit the {maxVerticesPerSprite}-vertex sprite budget");
            }

            return geometry;
        }
    }

    // Thin each over-budget shape with a re-fit loop. The headroom factor overshoots on purpose so the
    // re-tessellated shape clears the budget; a shape that still tessellates oversized is shrunk further on
    // the next pass, and a shape that cannot be shrunk any more is reported up as unfittable.
    private static int FitOversizedShapes(Scene scene, int maxVerticesPerSprite, out int unfittableShapes)
    {
        unfittableShapes = 0;

        if (scene?.Root == null)
            return 0;

        int thinnedContours = 0;

        foreach (var node in VectorUtils.SceneNodes(scene.Root))
        {
            if (node.Shapes == null)
                continue;

            foreach (var shape in node.Shapes)
            {
                int shapeVertices = MeasureShapeVertices(shape);
                if (shapeVertices <= maxVerticesPerSprite)
                    continue;

                for (int pass = 0; pass < MaxShapeShrinkSteps && shapeVertices > maxVerticesPerSprite; pass++)
                {
                    int maxAnchors = SvgContourDecimator.MaxAnchors(shape);
                    // The anchor target scales with the budget-to-actual ratio, then shrinks by
                    // the safety factor. Example: 200 anchors, 100000 vertices against a 65535
                    // budget gives 200 × 0.655 × 0.8 = 104 anchors.
                    int targetAnchors = (int)(maxAnchors * ((float)maxVerticesPerSprite / shapeVertices) * ShapeShrinkSafety);
                    // The target is clamped to at least one anchor below the current maximum, so
                    // every pass makes progress, and never below a triangle. The break after this
                    // fires only when the current maximum is already at or below the floor.
                    targetAnchors = Math.Max(Math.Min(targetAnchors, maxAnchors - 1), MinAnchorsPerContour);
                    if (targetAnchors >= maxAnchors)
                        break;

                    int thinned = SvgContourDecimator.ThinShape(shape, targetAnchors);
                    // Zero thinned contours means ThinShape could not reduce anything further.
                    // Looping again would repeat the same measurement forever until the pass
                    // limit.
                    if (thinned == 0)
                        break;
                    thinnedContours += thinned;

                    shapeVertices = MeasureShapeVertices(shape);
                }

                if (shapeVertices > maxVerticesPerSprite)
                    unfittableShapes++;
            }
        }

        return thinnedContours;
    }

    /// <summary>
    /// Measures a single shape by tessellating it in a throwaway scene with the same options as the
    /// real render. That keeps the estimate consistent with the final vertex counts.
    /// </summary>
    private static int MeasureShapeVertices(Shape shape)
    {
        if (shape?.Contours == null || shape.Contours.Length == 0)
            return 0;

        var geometry = VectorUtils.TessellateScene(
            new Scene { Root = new SceneNode { Shapes = new List<Shape> { shape } } },
            DefaultTessellationOptions);

        if (geometry == null)
            return 0;

        int vertices = 0;
        foreach (var geom in geometry)
            vertices += SvgSpriteBatcher.VertexCount(geom);
        return vertices;
    }

    /// <summary>
    /// Renders one or more sprites into an offscreen <see cref="RenderTexture"/>, converts from premultiplied
    /// alpha to straight alpha, optionally expands the covered region with nearest-pixel edge hints, and reads
    /// the result back as RGBA32.
    /// </summary>
    private static Texture2D RenderSpritesToTexture2D(IReadOnlyList<Sprite> sprites, int width, int height,
        Material material, int antiAliasing, bool expandEdges)
    {
        if (s_DemultiplyMaterial == null)
            s_DemultiplyMaterial = CreateHiddenVectorMaterial("Hidden/VectorDemultiply", "VectorDemultiply.shader");

        if (expandEdges && s_ExpandEdgesMaterial == null)
            s_ExpandEdgesMaterial = CreateHiddenVectorMaterial("Hidden/VectorExpandEdges", "VectorExpandEdges.shader");

        if (expandEdges && s_BlendMaxMaterial == null)
            s_BlendMaxMaterial = CreateHiddenVectorMaterial("Hidden/VectorBlendMax", "VectorBlendMax.shader");

        var prevActive = RenderTexture.active;

        // The render target is sRGB only in linear colour space, so the readback holds gamma-space
        // colours either way.
        var desc = new RenderTextureDescriptor(width, height, RenderTextureFormat.ARGB32, 0)
        {
            msaaSamples = antiAliasing,
            sRGB = QualitySettings.activeColorSpace == ColorSpace.Linear
        };

        RenderTexture tempRT = null;
        RenderTexture resolveRT = null;
        RenderTexture edgeRT = null;

        try
        {
            tempRT = RenderTexture.GetTemporary(desc);
            RenderTexture.active = tempRT;
            // The depth buffer is cleared as well as colour, so no depth is left over from the
            // pooled temporary texture.
            GL.Clear(true, true, Color.clear);

            foreach (var sprite in sprites)
                VectorUtils.RenderSprite(sprite, material, false);

            // Resolve MSAA into a single-sample target before applying color operations
            desc.msaaSamples = 1;
            resolveRT = RenderTexture.GetTemporary(desc);
            RenderTexture.active = resolveRT;
            GL.Clear(true, true, Color.clear);
            // Blitting out of the MSAA target resolves it and converts from premultiplied to
            // straight alpha in the same step. The colour passes below need straight alpha.
            Graphics.Blit(tempRT, resolveRT, s_DemultiplyMaterial);
            RenderTexture.ReleaseTemporary(tempRT);
            tempRT = null;

            RenderTexture readbackSource = resolveRT;
            if (expandEdges)
            {
                edgeRT = RenderTexture.GetTemporary(desc);
                RenderTexture.active = edgeRT;
                // Only colour is cleared; the edge target is a single-sample copy and needs no
                // depth.
                GL.Clear(false, true, Color.clear);
                // First the nearest-pixel edge hints are written, then a max-blend of the resolved
                // image goes on top. This order keeps the real coverage wherever it exceeds the
                // expanded hint.
                Graphics.Blit(resolveRT, edgeRT, s_ExpandEdgesMaterial);
                Graphics.Blit(resolveRT, edgeRT, s_BlendMaxMaterial);
                RenderTexture.ReleaseTemporary(resolveRT);
                resolveRT = null;
                readbackSource = edgeRT;
            }

            RenderTexture.active = readbackSource;
            var tex = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.HideAndDontSave
            };
            tex.ReadPixels(new Rect(0, 0, width, height), 0, 0);
            tex.Apply();
            return tex;
        }
        finally
        {
            // The previous active render target is restored, and any temporary not yet released is
            // returned to the pool, even when a blit or readback throws.
            RenderTexture.active = prevActive;
            if (tempRT != null)
                RenderTexture.ReleaseTemporary(tempRT);
            if (resolveRT != null)
                RenderTexture.ReleaseTemporary(resolveRT);
            if (edgeRT != null)
                RenderTexture.ReleaseTemporary(edgeRT);
        }
    }

    /// <summary>
    /// Creates a vector material using either gradient or simple shader.
    /// </summary>
    private static Material CreateVectorMaterial()
    {
        // The gradient shader is preferred; the plain vector shader renders solid fills only.
        Shader s = Shader.Find("Unlit/VectorGradient");
        if (s != null)
            return new Material(s);

        s = Shader.Find("Unlit/Vector"); // fallback (no gradients)
        if (s != null)
            return new Material(s);

        throw new InvalidOperationException("Vector Graphics shaders not found. Make sure the Unity.VectorGraphics package is properly installed.");
    }

    private static Material CreateHiddenVectorMaterial(string shaderName, string packageShaderFile)
    {
        Shader shader = Shader.Find(shaderName);
        if (shader == null)
        {
            throw new InvalidOperationException(
                "Vector Graphics shader '" + shaderName + "' not found. Make sure the Unity.VectorGraphics package is properly installed.");
        }

        return new Material(shader);
    }
}
