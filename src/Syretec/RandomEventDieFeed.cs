/*
 * Supersamples the die camera: the constructor takes the camera's current target as the final
 * destination, points the camera at a larger working texture, and hooks the render pipeline's
 * end-of-camera event so each finished frame is downsampled back into the destination. Refresh
 * sizes or resizes the working texture and re-points the camera, and Dispose unhooks the event,
 * hands the camera its destination again and frees the working texture.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace Syretec
{
    /// <summary>
    /// Renders the die camera into a supersampled working texture and resolves it into the camera's
    /// original target after that camera has rendered.
    /// </summary>
    internal sealed class RandomEventDieFeed : System.IDisposable
    {
        /// <summary>
        /// Target pixel count for the working texture; Refresh derives its scale from this.
        /// </summary>
        private const float WorkingPixelBudget = 8294400f;

        private readonly Camera camera;
        /// <summary>
        /// Captured once at construction, so it must already be the camera's target by then; a null
        /// destination makes Refresh and Resolve do nothing.
        /// </summary>
        private readonly RenderTexture destination;
        private readonly Material resolveMaterial;
        private RenderTexture working;
        private bool disposed;

        public RandomEventDieFeed(Camera camera, Material resolveMaterial)
        {
            this.camera = camera;
            destination = camera.targetTexture;
            this.resolveMaterial = resolveMaterial;
            Refresh();
            RenderPipelineManager.endCameraRendering += Resolve;
        }

        public void Refresh()
        {
            if (disposed || camera == null || destination == null)
            {
                return;
            }

            const int maximumWorkingDimension = 2;
            // Uniform scale is the square root of budget over destination pixels, clamped to 1..2
            // so it never undersamples. A 1920x1080 target gives sqrt(8294400/2073600) = 2, so
            // 3840x2160; a target at or above the budget stays at 1.
            float scale = Mathf.Clamp(Mathf.Sqrt(WorkingPixelBudget / (destination.width * (float)destination.height)), 1f, maximumWorkingDimension);
            // Caps the scale so the longer side stays within the GPU's maximum texture size.
            scale = Mathf.Min(scale, SystemInfo.maxTextureSize / (float)Mathf.Max(destination.width, destination.height));
            int width = Mathf.Max(1, Mathf.RoundToInt(destination.width * scale));
            int height = Mathf.Max(1, Mathf.RoundToInt(destination.height * scale));
            if (working == null || working.width != width || working.height != height)
            {
                // Puts the camera back on the destination before the old working texture is
                // released, so the camera never holds a destroyed target.
                camera.targetTexture = destination;
                ReleaseWorkingTexture();
                RenderTextureDescriptor descriptor = destination.descriptor;
                descriptor.width = width;
                descriptor.height = height;
                // Copies the destination's format but as a single-sample texture without mips,
                // since it is only sampled once by the resolve.
                descriptor.msaaSamples = 1;
                descriptor.bindMS = false;
                descriptor.useMipMap = false;
                descriptor.autoGenerateMips = false;
                working = new RenderTexture(descriptor) { name = "Random event die supersampled feed" };
                working.filterMode = FilterMode.Bilinear;
                working.wrapMode = TextureWrapMode.Clamp;
                working.Create();
            }

            // Runs even when no texture was rebuilt, so every call leaves the camera rendering
            // into the working texture.
            camera.targetTexture = working;
        }

        private void Resolve(ScriptableRenderContext context, Camera renderedCamera)
        {
            // The event fires for every camera in the pipeline; this only acts for its own camera,
            // and skips if someone else has retargeted it.
            if (disposed || renderedCamera != camera || destination == null || working == null || camera.targetTexture != working)
            {
                return;
            }

            CommandBuffer command = CommandBufferPool.Get("Resolve random event die feed");
            try
            {
                // Pass 0 of the resolve material filters the larger texture down into the
                // destination.
                command.Blit(working, destination, resolveMaterial, 0);
                context.ExecuteCommandBuffer(command);
                context.Submit();
            }
            finally
            {
                CommandBufferPool.Release(command);
            }
        }

        public void Dispose()
        {
            if (disposed)
            {
                return;
            }

            disposed = true;
            RenderPipelineManager.endCameraRendering -= Resolve;
            // Restores the destination only if the camera still points at the working texture,
            // leaving any other target set elsewhere alone.
            if (camera != null && camera.targetTexture == working)
            {
                camera.targetTexture = destination;
            }
            ReleaseWorkingTexture();
        }

        private void ReleaseWorkingTexture()
        {
            if (working == null)
            {
                return;
            }

            // Free the GPU resource before destroying the object.
            working.Release();
            Object.Destroy(working);
            working = null;
        }
    }
}
