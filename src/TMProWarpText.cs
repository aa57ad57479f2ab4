using UnityEngine;
using TMPro;

// Lightweight TMP warp component that bends character vertices along a curve.
[ExecuteAlways]
public class TMProWarpText : MonoBehaviour
{
    // Virtual width used to normalize curve sampling and make authored curves more portable between layouts.
    [Tooltip("Virtual text width used to normalize curve sampling across different string lengths.")]
    public float totalBoundsWidth = 1500f;

    // Designer-authored curve that defines vertical warp displacement along normalized text length.
    [Tooltip("Curve used to warp characters along the X axis (0 to 1 normalized).")]
    public AnimationCurve vertexCurve = GetDefaultVertexCurve();

    // Vertical scalar applied after curve sampling to increase or reduce warp intensity.
    [Tooltip("Multiplier applied to the curve's Y value when offsetting characters.")]
    public float yCurveScaling = 100f;

    /// <summary>
    /// Text is bent in world geometry only; layout and bounds stay those of the unbent text.
    /// </summary>
    [SerializeField]
    private TMP_Text text; // TMP text component whose character vertices are modified.

    /// <summary>
    /// ForceMeshUpdate raises TEXT_CHANGED_EVENT, so without this flag WarpText would trigger
    /// itself again.
    /// </summary>
    private bool isForceUpdatingMesh; // Prevents re-entrant rewarp passes while we force TMP mesh updates.

    // Editor-only helper that initializes a usable default warp curve and first warp pass.
    private void Reset()
    {
        text = gameObject.GetComponent<TMP_Text>(); // Resolve the TMP component on this object.
        vertexCurve = GetDefaultVertexCurve(); // Reinitialize curve defaults when component is reset.
        vertexCurve.preWrapMode = WrapMode.Clamp; // Keep curve endpoints clamped instead of looping unexpectedly.
        vertexCurve.postWrapMode = WrapMode.Clamp; // Keep curve endpoints clamped instead of looping unexpectedly.
        WarpText(); // Apply warp immediately for a clear editor preview.
    }

    // Returns the default arch curve: flat at both ends with a raised middle.
    private static AnimationCurve GetDefaultVertexCurve()
    {
        return new AnimationCurve(
            new Keyframe(0, 0, 0, 30f, 0f, 0.01f), // Start at baseline with a steep rise.
            new Keyframe(0.5f, 0.25f), // Mid-run bump that forms the arch.
            new Keyframe(1, 0, -30f, 0, 0.01f, 0)); // End pose returns toward neutral baseline.
    }

    // Ensures the TMP component reference exists after domain reload/scene deserialize.
    private void Awake()
    {
        // Unity's overloaded bool also treats destroyed components as missing.
        if (!text) // Recover component reference when serialized link is missing.
        {
            text = gameObject.GetComponent<TMP_Text>(); // Re-resolve the TMP component from this object.
        }
    }

    // Subscribes to TMP change notifications so warp recomputes whenever glyph data changes.
    private void OnEnable()
    {
        WarpText(); // Apply warp immediately when component/object is enabled.
        TMPro_EventManager.TEXT_CHANGED_EVENT.Add(ReactToTextChanged); // Register for TMP text-changed callbacks.
    }

    // Unsubscribes callbacks and restores TMP mesh state when this component is disabled.
    private void OnDisable()
    {
        TMPro_EventManager.TEXT_CHANGED_EVENT.Remove(ReactToTextChanged); // Stop listening for TMP callbacks.
        if (text) // Ensure disabled TMP labels do not remain in a modified mesh state.
        {
            text.ForceMeshUpdate(); // Rebuild unmodified mesh data when warp is disabled.
        }
    }

    // TMP callback path that re-warps only when change event belongs to the tracked text object.
    private void ReactToTextChanged(Object obj)
    {
        TMP_Text changedText = obj as TMP_Text; // Validate callback source type.
        if (changedText && text && changedText == text && !isForceUpdatingMesh) // Skip unrelated labels and recursive updates.
        {
            WarpText(); // Recompute warp from updated TMP character layout.
        }
    }

    // Core bend pass that applies displacement + rotation from the curve to each visible glyph.
    public void WarpText()
    {
        if (!text) // Exit early when no valid TMP text component is assigned.
        {
            return; // Nothing to warp.
        }

        isForceUpdatingMesh = true; // Guard against recursive callback re-entry while forcing mesh updates.
        // Marking the properties changed forces a full regeneration, so vertices are read unwarped
        // rather than warped twice.
        text.havePropertiesChanged = true; // Mark TMP text state dirty so mesh generation definitely runs.
        text.ForceMeshUpdate(); // Request a fresh character layout before reading vertex data.

        TMP_TextInfo textInfo = text.textInfo; // TMP counts available only after the forced mesh update above.
        if (textInfo == null) // Defensive guard when TMP cannot produce text metadata.
        {
            isForceUpdatingMesh = false; // Release reentrancy guard before exiting.
            return;
        }

        // characterInfo can be longer than characterCount, so entries past the count are not
        // read.
        int characterCount = textInfo.characterCount; // Live character count, excluding unused entries TMP may reserve for expansion.
        if (characterCount == 0 || textInfo.characterCount == 0) // Guard against empty labels or placeholder-only TMP layouts.
        {
            isForceUpdatingMesh = false; // Release reentrancy guard before exiting.
            return;
        }

        // Sampling is in local text units centered on zero, e.g. with width 1500 a glyph at x = 0
        // samples the curve at 0.5, and one at x = -750 samples it at 0.
        float boundsMinX = -totalBoundsWidth / 2f; // Lower horizontal bound for normalized curve sampling.
        float boundsMaxX = totalBoundsWidth / 2f; // Upper horizontal bound for normalized curve sampling.

        // Iterate all glyph entries and warp each visible character quad independently.
        for (int i = 0; i < characterCount; i++)
        {
            if (textInfo.characterInfo[i].isVisible) // Skip whitespace and non-rendered glyph entries.
            {
                int index = textInfo.characterInfo[i].vertexIndex; // Base vertex slot for this glyph.
                int materialIndex = textInfo.characterInfo[i].materialReferenceIndex; // Material bucket owning this glyph's vertices.
                Vector3[] vertices = textInfo.meshInfo[materialIndex].vertices; // Mutable vertex array for warp write-back.

                // Rotation pivots on the glyph's bottom-center so letters tilt about their
                // baseline rather than their origin.
                Vector3 offsetToMidBaseline = new Vector2(
                    (vertices[index].x + vertices[index + 2].x) / 2f, // Mid X of the glyph quad.
                    textInfo.characterInfo[i].baseLine); // Glyph baseline used as the pivot point.

                vertices[index] += -offsetToMidBaseline; // Move top-left vertex so transform happens around pivot.
                vertices[index + 1] += -offsetToMidBaseline; // Move bottom-left vertex so transform happens around pivot.
                vertices[index + 2] += -offsetToMidBaseline; // Move bottom-right vertex so transform happens around pivot.
                vertices[index + 3] += -offsetToMidBaseline; // Move top-right vertex so transform happens around pivot.

                // Normalize this glyph's mid X into the virtual [boundsMinX, boundsMaxX] span.
                float normalizedX = (offsetToMidBaseline.x - boundsMinX) / (boundsMaxX - boundsMinX);

                // A ±0.0001 window estimates the slope; at the edges it shifts inward so the
                // samples stay within 0..1.
                float curveStart, curveEnd; // Small sampled interval used to estimate local curve tangent.
                if (normalizedX <= 0.0001f) // Near-left edge fallback around zero.
                {
                    curveStart = 0f; // Clamp lower sample to the curve start.
                    curveEnd = 0.0002f; // Keep forward sample close to avoid endpoint discontinuities.
                }
                else if (normalizedX >= 0.9999f) // Near-right edge fallback around one.
                {
                    curveStart = 0.9998f; // Keep backward sample close to avoid endpoint discontinuities.
                    curveEnd = 1f; // Clamp upper sample to curve/time edge.
                }
                else
                {
                    curveStart = normalizedX - 0.0001f; // Sample immediately behind current glyph position.
                    curveEnd = normalizedX + 0.0001f; // Sample immediately ahead of current glyph position.
                }

                float offsetY = vertexCurve.Evaluate(normalizedX) * yCurveScaling; // Vertical displacement that creates the visible wave.
                float curveStartY = vertexCurve.Evaluate(curveStart) * yCurveScaling; // Curve height near the trailing side of this glyph.
                float curveEndY = vertexCurve.Evaluate(curveEnd) * yCurveScaling; // Curve height near the leading side of this glyph.

                // The X delta is rescaled to the same units as Y, so the angle matches the slope
                // as displayed, e.g. 0.0002 × 1500 = 0.3 units.
                float xDiff = (curveEnd - curveStart) * (boundsMaxX - boundsMinX); // Scaled X delta for approximate tangent vector.
                Vector3 warpedTangent = new Vector3(xDiff, curveEndY - curveStartY); // Local tangent direction across the warp.
                float radiansCurveTangent = Mathf.Atan2(warpedTangent.y, warpedTangent.x); // Convert tangent to angle in radians.
                float degreesCurveTangent = radiansCurveTangent * Mathf.Rad2Deg; // Convert radians to Unity-friendly degrees.

                Matrix4x4 matrix = Matrix4x4.TRS( // Build transform for translate -> rotate with identity scale.
                    new Vector3(0f, offsetY, 0f), // Move glyph up/down along curve amplitude.
                    Quaternion.Euler(0f, 0f, degreesCurveTangent), // Rotate glyph to follow approximate tangent direction.
                    Vector3.one); // Keep original glyph scale unchanged.

                vertices[index] = matrix.MultiplyPoint3x4(vertices[index]); // Apply transform to top-left vertex.
                vertices[index + 1] = matrix.MultiplyPoint3x4(vertices[index + 1]); // Apply transform to bottom-left vertex.
                vertices[index + 2] = matrix.MultiplyPoint3x4(vertices[index + 2]); // Apply transform to bottom-right vertex.
                vertices[index + 3] = matrix.MultiplyPoint3x4(vertices[index + 3]); // Apply transform to top-right vertex.

                vertices[index] += offsetToMidBaseline; // Restore original pivot translation after transformation.
                vertices[index + 1] += offsetToMidBaseline; // Restore original pivot translation after transformation.
                vertices[index + 2] += offsetToMidBaseline; // Restore original pivot translation after transformation.
                vertices[index + 3] += offsetToMidBaseline; // Restore original pivot translation after transformation.
            }
        }

            // Only vertex data is pushed, which leaves TMP's layout untouched and does not raise
            // another text-changed pass.
            text.UpdateVertexData(); // Push updated vertex positions/UVs back to TMP renderable geometry.
            isForceUpdatingMesh = false; // Clear reentrancy guard after mesh write-back completes.
        }
    }
