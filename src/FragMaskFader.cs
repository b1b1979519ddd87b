/*
 * Fades the alpha of a mask object's SpriteRenderer or UI Image from zero up to a configured
 * percentage each time the component is enabled. OnEnable picks the renderer type from isUIImage,
 * caches it, zeroes its alpha and starts the matching coroutine, which lerps alpha frame by frame.
 * The cached renderer and the coroutine handle are shared with OnDisable, which stops any running
 * fade and jumps straight to the target alpha. Only the alpha channel changes; RGB keeps the
 * renderer's current color.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Fades a frag mask (Image or SpriteRenderer) from transparent up to the target opacity when enabled.
/// On disable, the mask is set straight to the target opacity.
/// </summary>
[DisallowMultipleComponent]
public class FragMaskFader : MonoBehaviour
{
    [Tooltip("The GameObject that contains the SpriteRenderer to fade (e.g. FragMask).")]
    [SerializeField] private GameObject fragMask;

    /// <summary>
    /// Stored as a percent and divided by 100 wherever used, then clamped to 0..1, so 45 gives
    /// alpha 0.45.
    /// </summary>
    [Tooltip("Target opacity percent (0 - 100).")]
    [Range(0f, 100f)]
    [SerializeField] private float fragMaskTargetPercent = 45f;

    [Tooltip("Seconds to fade from 0 -> target.")]
    [SerializeField] private float fragMaskFadeSeconds = 3f;

    [Tooltip("Is the frag mask a UI Image (UnityEngine.UI.Image) instead of a SpriteRenderer?")]
    [SerializeField] private bool isUIImage = false;

    /// <summary>
    /// Cached in OnEnable so OnDisable can write the final alpha; if the lookup fails it stays null
    /// and OnDisable skips that branch.
    /// </summary>
    private SpriteRenderer spriteRenderer;
    private Image uiImage;
    private Coroutine fadeCoroutine;

    private void OnEnable()
    {
        if (fragMask == null)
        {
            Debug.LogWarning("[FragMaskFader] fragMask not assigned.");
            return;
        }

        if (isUIImage)
        {
            uiImage = fragMask.GetComponent<Image>();
            if (uiImage == null)
            {
                Debug.LogWarning("[FragMaskFader] fragMask missing UnityEngine.UI.Image component while isUIImage=true.");
                return;
            }

            // Alpha is zeroed before the coroutine starts because the coroutine reads its start
            // alpha from the current color.
            Color c = uiImage.color;
            c.a = 0f;
            uiImage.color = c;

            fadeCoroutine = StartCoroutine(FadeUIAlpha(uiImage, Mathf.Clamp01(fragMaskTargetPercent / 100f), fragMaskFadeSeconds));
        }
        else
        {
            spriteRenderer = fragMask.GetComponent<SpriteRenderer>();
            if (spriteRenderer == null)
            {
                Debug.LogWarning("[FragMaskFader] fragMask missing SpriteRenderer component.");
                return;
            }

            Color c = spriteRenderer.color;
            c.a = 0f;
            spriteRenderer.color = c;

            fadeCoroutine = StartCoroutine(FadeSpriteAlpha(spriteRenderer, Mathf.Clamp01(fragMaskTargetPercent / 100f), fragMaskFadeSeconds));
        }
    }

    private void OnDisable()
    {
        if (fadeCoroutine != null)
        {
            StopCoroutine(fadeCoroutine);
            fadeCoroutine = null;
        }

        // Checks the mode flag together with the cached reference, so only the renderer found for
        // the current mode is written.
        if (isUIImage && uiImage != null)
        {
            Color c = uiImage.color;
            c.a = Mathf.Clamp01(fragMaskTargetPercent / 100f);
            uiImage.color = c;
        }
        if (!isUIImage && spriteRenderer != null)
        {
            Color c = spriteRenderer.color;
            c.a = Mathf.Clamp01(fragMaskTargetPercent / 100f);
            spriteRenderer.color = c;
        }
    }

    private IEnumerator FadeSpriteAlpha(SpriteRenderer sr, float targetAlpha, float duration)
    {
        if (sr == null) yield break;

        float startAlpha = sr.color.a;
        float t = 0f;
        // The floor keeps t / d finite for a zero or negative duration; such a fade reaches the
        // target on its first frame.
        float d = Mathf.Max(0.0001f, duration);

        while (t < d)
        {
            t += Time.deltaTime;
            // t / d can pass 1 on the last frame, but Mathf.Lerp clamps it, so alpha never
            // overshoots; with 3 s and 45%, alpha is 0.225 at 1.5 s.
            float a = Mathf.Lerp(startAlpha, targetAlpha, t / d);
            Color c = sr.color;
            c.a = a;
            sr.color = c;
            yield return null;
        }

        // Writes the exact target after the loop, then clears the shared handle so OnDisable has
        // nothing left to stop.
        Color final = sr.color;
        final.a = targetAlpha;
        sr.color = final;
        fadeCoroutine = null;
    }

    /// <summary>
    /// Same steps as FadeSpriteAlpha, applied to an Image's color.
    /// </summary>
    private IEnumerator FadeUIAlpha(Image img, float targetAlpha, float duration)
    {
        if (img == null) yield break;

        float startAlpha = img.color.a;
        float t = 0f;
        float d = Mathf.Max(0.0001f, duration);

        while (t < d)
        {
            t += Time.deltaTime;
            float a = Mathf.Lerp(startAlpha, targetAlpha, t / d);
            Color c = img.color;
            c.a = a;
            img.color = c;
            yield return null;
        }

        Color final = img.color;
        final.a = targetAlpha;
        img.color = final;
        fadeCoroutine = null;
    }
}
