using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Drives a width-based countdown bar: the fill's width is scaled by the remaining fraction and its
/// band (75/50/25% cut-offs) picks a sprite or tint. Time comes either from a tracked MicrogameBase
/// or from an internal coroutine.
/// </summary>
[RequireComponent(typeof(RectTransform))]
public class MicrogameTimerUI : MonoBehaviour
{
    [Header("References")]
    [Tooltip("The Image used as the fill (child). Drag the TimerFill Image here.")]
    [SerializeField]
    private Image timerFillImage;

    [Tooltip("Optional background/frame image.")]
    [SerializeField]
    private Image timerBackgroundImage;

    [Header("Sprite-based visuals (optional)")]
    [SerializeField]
    private bool useSpritesForBands = false;
    [SerializeField]
    private Sprite[] bandSprites = new Sprite[4]; // 0: 75-100, 1: 50-75, 2: 25-50, 3: 0-25

    [Header("Tint-based visuals (fallback)")]
    [SerializeField]
    private Color colGreen = Color.green;
    [SerializeField]
    private Color colYellow = Color.yellow;
    [SerializeField]
    private Color colOrange = new Color(1f, 0.5f, 0f);
    [SerializeField]
    private Color colRed = Color.red;

    [Header("Behaviour")]
    [SerializeField]
    private bool hideWhenStopped = true;
    [SerializeField]
    private bool smooth = true;
    [SerializeField]
    private float smoothSpeed = 8f;

    // Runtime
    private RectTransform fillRect;
    /// <summary>
    /// Full-width reference captured in Awake; the fill's width is always this times the remaining
    /// fraction, so changing the layout later needs RefreshInitialWidth.
    /// </summary>
    private float initialWidth;
    private bool running = false;
    private float totalTime = 0f;
    private float timeRemaining = 0f;
    private MicrogameBase trackedMicrogame = null;

    private void Awake()
    {
        // validate assigned fill image
        if (timerFillImage != null)
        {
            fillRect = timerFillImage.rectTransform;
            // store initial width (assume RectTransform is pivot-left anchored or you will set pivot accordingly)
            initialWidth = fillRect != null ? fillRect.sizeDelta.x : 0f;
        }
        else
        {
            fillRect = null;
            initialWidth = 0f;
            Debug.LogWarning("[MicrogameTimerUI] timerFillImage is not assigned in inspector. Assign it to the TimerFill Image.");
        }

        if (hideWhenStopped)
        {
            // Deactivating here also stops Update and any coroutine until StartTimer or
            // StartTracking reactivates the object.
            gameObject.SetActive(false);
        }
    }

    private void Update()
    {
        if (!running)
            return;

        // If we are tracking a MicrogameBase, update from that
        if (trackedMicrogame != null)
        {
            timeRemaining = Mathf.Max(0f, trackedMicrogame.GetTimeRemaining());
            // The 0.0001 floor keeps the fraction finite when the reported total is zero or
            // negative.
            totalTime = Mathf.Max(0.0001f, trackedMicrogame.GetTotalTime());
        }
        // otherwise timeRemaining/totalTime are updated by coroutine (if started)

        float pct = Mathf.Clamp01(timeRemaining / Mathf.Max(0.0001f, totalTime));
        UpdateVisual(pct);
    }

    // Main visual update: sizes the fill and applies band visuals
    private void UpdateVisual(float pct)
    {
        if (fillRect == null)
        {
            Debug.LogError("[MicrogameTimerUI] fillRect is null. Ensure timerFillImage (Image) is assigned and the GameObject is active in the scene.");
            return;
        }
        // With an initial width of 200 and 40% left, the target width is 80.
        float newWidth = initialWidth * pct;
        Vector2 size = fillRect.sizeDelta;

        // Lerp by deltaTime*speed closes a share of the gap each frame, so the bar trails the true
        // value and never quite lands on it; at 60 fps and speed 8 that share is about 13%.
        if (smooth)
        {
            // interpolate width smoothly
            size.x = Mathf.Lerp(size.x, newWidth, Time.deltaTime * smoothSpeed);
        }
        else
        {
            size.x = newWidth;
        }

        fillRect.sizeDelta = size;

        // determine band index (0..3)
        int bandIndex = 0;
        // Boundaries are strict: exactly 75% is band 1 and exactly 25% is band 3, so zero time
        // always shows the last band.
        if (pct > 0.75f) bandIndex = 0;
        else if (pct > 0.50f) bandIndex = 1;
        else if (pct > 0.25f) bandIndex = 2;
        else bandIndex = 3;

        // Apply sprite-based visuals or tinted color
        if (useSpritesForBands && bandSprites != null && bandSprites.Length >= 4 && bandSprites[bandIndex] != null)
        {
            timerFillImage.sprite = bandSprites[bandIndex];
        }
        else
        {
            // fallback to color tinting
            switch (bandIndex)
            {
                case 0: timerFillImage.color = colGreen; break;
                case 1: timerFillImage.color = colYellow; break;
                case 2: timerFillImage.color = colOrange; break;
                default: timerFillImage.color = colRed; break;
            }
        }
    }

    // Public API: start a runtime timer using duration in seconds
    public void StartTimer(float duration)
    {
        // Zero or negative durations are ignored, leaving any current timer untouched.
        if (duration <= 0f)
            return;

        // StopTimer runs first to kill the previous tick coroutine; when hideWhenStopped is set it
        // deactivates the object, which is why it is reactivated below before the coroutine
        // starts.
        StopTimer(); // defensive

        totalTime = duration;
        timeRemaining = duration;
        running = true;
        // Cleared so the tick coroutine's loop condition holds; a later StartTracking ends that
        // loop.
        trackedMicrogame = null; // not tracking a component timer
        if (hideWhenStopped)
            gameObject.SetActive(true);

        // start a coroutine to tick timeRemaining down (so script works standalone for testing)
        StartCoroutine(TimerTickCoroutine());
    }

    // Public API: start to track a running MicrogameBase's GetTimeRemaining() / GetTotalTime()
    public void StartTracking(MicrogameBase microgame)
    {
        if (microgame == null)
        {
            Debug.LogWarning("[MicrogameTimerUI] StartTracking called with null microgame.");
            return;
        }

        // Defensive: ensure fillRect is available before starting tracking (helps with runtime-instantiated UI)
        if (fillRect == null)
        {
            if (timerFillImage != null)
            {
                fillRect = timerFillImage.rectTransform;
                if (fillRect != null)
                    initialWidth = fillRect.sizeDelta.x;
            }
        }

        if (fillRect == null)
        {
            Debug.LogError("[MicrogameTimerUI] Cannot StartTracking: timerFillImage/RectTransform is not assigned or not available. Assign the TimerFill Image in inspector on the scene instance.");
            return;
        }

        StopTimer(); // halt any previous

        trackedMicrogame = microgame;
        running = true;
        if (hideWhenStopped)
            gameObject.SetActive(true);

        // initialize timers
        totalTime = Mathf.Max(0.0001f, microgame.GetTotalTime());
        timeRemaining = Mathf.Max(0f, microgame.GetTimeRemaining());

        // Update immediately to show initial state
        float pct = Mathf.Clamp01(timeRemaining / totalTime);
        // Drawn now so the first frame matches the microgame rather than the stale width.
        UpdateVisual(pct);
    }

    // Public API: stop (reset)
    public void StopTimer()
    {
        running = false;
        trackedMicrogame = null;
        // Stops this component's tick coroutine so an older countdown cannot keep writing
        // timeRemaining.
        StopAllCoroutines();
        if (hideWhenStopped)
            gameObject.SetActive(false);
    }

    // Coroutine used when StartTimer(duration) is used directly (no MicrogameBase)
    private System.Collections.IEnumerator TimerTickCoroutine()
    {
        // Ends on timeout, on stop, or once tracking takes over; only the timeout case reaches the
        // StopTimer below with tracking still null.
        while (running && trackedMicrogame == null && timeRemaining > 0f)
        {
            timeRemaining -= Time.deltaTime;
            float pct = Mathf.Clamp01(timeRemaining / Mathf.Max(0.0001f, totalTime));
            UpdateVisual(pct);
            yield return null;
        }

        // if we reached zero and not tracking MicrogameBase, stop
        if (trackedMicrogame == null)
        {
            StopTimer();
        }
    }

    // Utility: call if UI layout changed after Awake (e.g., runtime changes, pivot changes)
    public void RefreshInitialWidth()
    {
        if (fillRect != null)
            initialWidth = fillRect.sizeDelta.x;
    }
}
