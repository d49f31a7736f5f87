/*
 * Shows a banner image at the top centre of the screen, timed by level time. Tick gets the seconds
 * since the banner should appear and hides it outside its fade-in, hold and fade-out window. On
 * the first visible frame it builds an overlay canvas with a RawImage, then sets alpha and a slow
 * zoom on each call. The PNG is read once from an embedded resource and kept across scene loads.
 * Hide destroys the canvas, and the next visible Tick builds it again.
 */
using System.IO;
using UnityEngine;
using UnityEngine.UI;

namespace FogMod
{
    /// <summary>
    /// Visual warning shown a few seconds into a fog level: a banner image that
    /// fades in, holds and fades out.
    /// </summary>
    internal static class FogBanner
    {
        // When the banner appears (level time), how it fades and how long.
        private const float ShowAt = 2f;
        private const float FadeIn = 0.6f;
        private const float Hold = 4f;
        private const float FadeOut = 1.2f;

        private const float Width = 900f;       // banner width in UI pixels

        private static Texture2D texture;
        private static GameObject canvasObject;
        private static RawImage image;

        internal static void Tick(float levelTime)
        {
            float age = levelTime - ShowAt;
            // The whole window lasts 0.6 + 4 + 1.2 = 5.8 s, so the banner is visible from level
            // time 2 to 7.8. Hide is called on every frame outside it but does nothing once the
            // canvas is gone.
            if (age < 0f || age > FadeIn + Hold + FadeOut)
            {
                Hide();
                return;
            }
            // If Create fails, nothing is drawn this frame and the next Tick tries again.
            if (image == null && !Create())
            {
                return;
            }

            // Example: at age 5.2 the hold has ended at 4.6, so alpha = 1 - (0.6 / 1.2) = 0.5.
            float alpha = age < FadeIn ? age / FadeIn : age < FadeIn + Hold ? 1f : 1f - ((age - FadeIn - Hold) / FadeOut);
            image.color = new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));
            // The zoom runs over the full 5.8 s window, from 0.96 to 1.02. At age 2.9 the scale is
            // 0.99.
            image.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.96f, 1.02f, age / (FadeIn + Hold + FadeOut));
        }

        /// <summary>
        /// Only the canvas and its child image are destroyed. The decoded texture is kept for the
        /// next showing.
        /// </summary>
        internal static void Hide()
        {
            if (canvasObject != null)
            {
                Object.Destroy(canvasObject);
                canvasObject = null;
                image = null;
            }
        }

        private static bool Create()
        {
            if (texture == null)
            {
                using (Stream stream = typeof(FogBanner).Assembly.GetManifestResourceStream("FogMod.fog_banner.png"))
                {
                    if (stream == null)
                    {
                        Plugin.Log.LogError("Dimbannern saknas i DLL:en.");
                        return false;
                    }
                    byte[] data = new byte[stream.Length];
                    stream.Read(data, 0, data.Length);
                    // The 2x2 size is a placeholder, because LoadImage resizes the texture to the
                    // PNG's own dimensions.
                    texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                    if (!ImageConversion.LoadImage(texture, data))
                    {
                        Plugin.Log.LogError("Kunde inte läsa dimbannern.");
                        return false;
                    }
                    texture.wrapMode = TextureWrapMode.Clamp;
                    Object.DontDestroyOnLoad(texture);
                }
            }

            canvasObject = new GameObject("FogMod Banner");
            Canvas canvas = canvasObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Draws above overlay canvases with a lower sorting order.
            canvas.sortingOrder = 50;
            CanvasScaler scaler = canvasObject.AddComponent<CanvasScaler>();
            // Sizes are in 1920x1080 reference pixels, with width and height weighted equally, so
            // Width 900 means nearly half the reference width.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 0.5f;

            GameObject imageObject = new GameObject("Image", typeof(RectTransform));
            imageObject.transform.SetParent(canvasObject.transform, false);
            image = imageObject.AddComponent<RawImage>();
            image.texture = texture;
            // Not a raycast target, so the banner never blocks clicks on the UI beneath it.
            image.raycastTarget = false;
            RectTransform rect = image.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 1f);
            rect.pivot = new Vector2(0.5f, 1f);
            // Anchored and pivoted at the top centre, so the banner's top edge sits 60 reference
            // pixels below the top of the screen.
            rect.anchoredPosition = new Vector2(0f, -60f);
            // The height keeps the PNG's aspect ratio. For example, an 1800x400 image becomes
            // 900x200.
            rect.sizeDelta = new Vector2(Width, Width * texture.height / texture.width);
            return true;
        }
    }
}
