/*
 * Turns a VectorImage into a square RGBA Texture2D by drawing it on an offscreen UI Toolkit panel.
 * RenderAsync builds a temporary RenderTexture, PanelSettings, ThemeStyleSheet and a hidden
 * UIDocument whose one child element shows the vector. It waits three frames through a coroutine,
 * then copies the target into a new texture. It requires a playing runtime, can be cancelled while
 * waiting, and destroys every temporary object whether it succeeds or fails. The caller owns the
 * returned texture.
 */
using System;
using System.Collections;
using System.Threading;
using System.Threading.Tasks;
using CALRERA.WindowFramework.Telemetry;
using UnityEngine;
using UnityEngine.UIElements;

namespace CALRERA.WindowFramework.Theming
{
    internal static class PlayerThemeVectorRasterizer
    {
        internal static async Task<Texture2D> RenderAsync(VectorImage image, int size, CancellationToken cancellation)
        {
            if (!Application.isPlaying) throw new InvalidOperationException("Vector export requires a running runtime panel.");
            if (image == null) throw new ArgumentNullException(nameof(image));
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            cancellation.ThrowIfCancellationRequested();
            // Declared outside the try so the finally block can destroy whatever was created
            // before a failure; a null reference means that step was never reached.
            GameObject host = null; PanelSettings settings = null; ThemeStyleSheet renderTheme = null;
            RenderTexture target = null; Texture2D pixels = null;
            try
            {
                // Export one consistent white colour track from the trusted
                // vector topology; the package may recolour it with logic tint.
                target = new RenderTexture(size, size, 0, RenderTextureFormat.ARGB32);
                if (!target.Create()) throw new InvalidOperationException("Vector export render target unavailable.");
                settings = ScriptableObject.CreateInstance<PanelSettings>();
                renderTheme = ScriptableObject.CreateInstance<ThemeStyleSheet>();
                settings.themeStyleSheet = renderTheme;
                settings.targetTexture = target;
                settings.scaleMode = PanelScaleMode.ConstantPixelSize;
                settings.scale = 1f;
                settings.clearColor = true;
                settings.colorClearValue = Color.clear;
                // HideAndDontSave keeps the temporary host out of the hierarchy and out of saved
                // scenes.
                host = new GameObject("WFW Vector Export") { hideFlags = HideFlags.HideAndDontSave };
                var document = host.AddComponent<UIDocument>();
                document.panelSettings = settings;
                VisualElement root = document.rootVisualElement;
                root.style.width = size;
                root.style.height = size;
                var drawing = new VisualElement();
                drawing.style.width = size;
                drawing.style.height = size;
                drawing.style.backgroundImage = new StyleBackground(image);
                drawing.style.unityBackgroundImageTintColor = Color.white;
                root.Add(drawing);
                var ready = new TaskCompletionSource<bool>();
                // The coroutine completes the task source after three frames, while the
                // cancellation registration cancels it instead. The await ends either way, and the
                // coroutine is stopped in both cases.
                Coroutine renderFrames = document.StartCoroutine(WaitForRenderFrames(ready));
                using (cancellation.Register(() => ready.TrySetCanceled()))
                {
                    try { await ready.Task; }
                    finally { if (document != null) document.StopCoroutine(renderFrames); }
                }
                cancellation.ThrowIfCancellationRequested();
                // ReadPixels copies from whichever RenderTexture is active, so target is made
                // active for the copy and the previous one is restored afterwards.
                RenderTexture previous = RenderTexture.active;
                try
                {
                    pixels = new Texture2D(size, size, TextureFormat.RGBA32, false);
                    RenderTexture.active = target;
                    pixels.ReadPixels(new Rect(0, 0, size, size), 0, 0);
                    pixels.Apply();
                }
                finally { RenderTexture.active = previous; }
                cancellation.ThrowIfCancellationRequested();
                // Clearing pixels hands ownership to the caller; without it the finally block
                // would destroy the texture being returned.
                Texture2D result = pixels; pixels = null; return result;
            }
            catch (Exception exception)
            {
                // Logs only the exception type name, cancellation included, then rethrows the
                // original exception unchanged.
                WindowFrameTelemetry.LogPlayerTheme("VECTOR_RENDER_FAILED", exception.GetType().Name, null, false);
                throw;
            }
            finally
            {
                // targetTexture is cleared before the settings are destroyed, and the render
                // target is released before it is itself destroyed.
                if (host != null) { host.SetActive(false); UnityEngine.Object.Destroy(host); }
                if (settings != null) { settings.targetTexture = null; UnityEngine.Object.Destroy(settings); }
                if (renderTheme != null) UnityEngine.Object.Destroy(renderTheme);
                if (target != null) { target.Release(); UnityEngine.Object.Destroy(target); }
                if (pixels != null) UnityEngine.Object.Destroy(pixels);
            }
        }

        private static IEnumerator WaitForRenderFrames(TaskCompletionSource<bool> ready)
        {
            yield return null; yield return null; yield return null;
            ready.TrySetResult(true);
        }
    }
}
