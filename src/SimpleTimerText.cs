/*
 * Shows a tracked microgame's remaining time as text by polling it every frame while running.
 * StartTracking stores the microgame, sets the running flag and writes the first value. Update
 * then reformats the value each frame and calls StopTimer once it reaches zero or the reference is
 * gone. Refresh rewrites the text without changing any state.
 */
using UnityEngine;
using TMPro;

[RequireComponent(typeof(RectTransform))]
public class SimpleTimerText : MonoBehaviour
{
    [Header("UI")]
    [SerializeField]
    private TextMeshProUGUI timeText;

    [Header("Behavior")]
    [Tooltip("If true, will hide this GameObject when timer stops.")]
    [SerializeField]
    private bool hideWhenStopped = true;

    /// <summary>
    /// The value passed in is a float, so "{0:0}" rounds rather than truncates: 2.6 seconds shows
    /// "3s" and 0.4 shows "0s".
    /// </summary>
    [Tooltip("Format used for the time. {0} is seconds (integer).")]
    [SerializeField]
    private string timeFormat = "{0:0}s";

    private MicrogameBase trackedMicrogame = null;
    private bool running = false;

    private void Awake()
    {
        if (timeText == null)
        {
            Debug.LogWarning("[SimpleTimerText] timeText not assigned. Attempting to find a TextMeshProUGUI child.");
            timeText = GetComponentInChildren<TextMeshProUGUI>();
            if (timeText == null)
            {
                Debug.LogError("[SimpleTimerText] No TextMeshProUGUI found!");
            }
        }

        // Once deactivated here, Update does not run until StartTracking reactivates the object.
        if (hideWhenStopped)
            gameObject.SetActive(false);
    }

    private void Update()
    {
        if (!running)
            return;

        // Keeps a cleared reference from being polled and turns it into a normal stop.
        if (trackedMicrogame == null)
        {
            StopTimer();
            return;
        }

        float tRemain = Mathf.Max(0f, trackedMicrogame.GetTimeRemaining());

        timeText.text = string.Format(timeFormat, tRemain);

        // stop at zero
        if (tRemain <= 0f)
        {
            // The text is written before stopping, so the last frame shows the zero value before
            // the object is hidden.
            StopTimer();
        }
    }

    // Public API: start tracking a microgame
    public void StartTracking(MicrogameBase microgame)
    {
        if (microgame == null)
        {
            Debug.LogWarning("[SimpleTimerText] StartTracking called with null microgame.");
            return;
        }

        trackedMicrogame = microgame;
        running = true;
        if (hideWhenStopped)
            gameObject.SetActive(true);

        // immediate update
        float tRemain = Mathf.Max(0f, trackedMicrogame.GetTimeRemaining());
        timeText.text = string.Format(timeFormat, tRemain);
    }

    // Public API: stop/hide
    public void StopTimer()
    {
        running = false;
        trackedMicrogame = null;
        if (hideWhenStopped)
            gameObject.SetActive(false);
    }

    public void Refresh()
    {
        if (trackedMicrogame == null) return;
        timeText.text = string.Format(timeFormat, Mathf.Max(0f, trackedMicrogame.GetTimeRemaining()));
    }
}
