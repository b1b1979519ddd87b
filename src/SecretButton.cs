using UnityEngine;
using System.Collections;
using System.Collections.Generic;
using UnityEngine.UI;

/// <summary>
/// Hidden press counter: each press adds incrementPerPress, idle time decays it by one per
/// interval, and reaching maxCounter starts the irreversible quit sequence. Target scale follows
/// the counter.
/// </summary>
public class SecretButton : MonoBehaviour
{
    // Secret state
    [Header("Secret Settings")]
    [SerializeField]
    private int maxCounter = 10;         // counter value that triggers the secret
    [SerializeField]
    private int incrementPerPress = 2;   // how much counter increases per press
    [SerializeField]
    private float decayIntervalSeconds = 2f; // every X seconds, counter decreases by 1
    [SerializeField]
    private float baseScale = 1f;        // default scale
    [SerializeField]
    private float maxScale = 2.5f;       // scale at counter==maxCounter

    // objects whose scale follows the counter
    [SerializeField]
    private List<Transform> scaleTargets;

    [Header("Secret Results")]
    [SerializeField]
    private float timeToSecretBlockScreenPanel = 1f; // seconds
    [SerializeField]
    private float timeToCloseGame = 3f; // seconds

    [Header("UI Manager")]
    [SerializeField]
    private UIManager uiManager; // referência para exibir painel bloqueador

    private int counter = 0;
    private bool isPressedRecently = false;
    private float lastPressedTime;
    private Coroutine decayCoroutine = null;
    private bool secretTriggered = false;

    private void Start()
    {
        // Ensure visual initial state (scale)
        ApplyScaleVisuals();
    }

    // Called by EventTrigger pointer down on the button (wire this method to the button's Pointer Down in EventTrigger)
    public void OnSecretPressed()
    {
        if (secretTriggered)
            return;

        // increment counter, clamp
        counter += incrementPerPress;
        // With defaults, 10 / 2 means five presses within the decay window trigger the secret.
        counter = Mathf.Clamp(counter, 0, maxCounter);

        lastPressedTime = Time.time;
        isPressedRecently = true;

        // apply visuals
        ApplyScaleVisuals();

        // restart decay coroutine
        if (decayCoroutine != null)
            StopCoroutine(decayCoroutine);
        // Restarted on each press so the wait is measured from the newest press.
        decayCoroutine = StartCoroutine(DecayCoroutine());

        // check trigger
        if (counter >= maxCounter)
        {
            // Set before the sequence starts so further presses and the decay loop stop at once.
            secretTriggered = true;
            StartCoroutine(SecretTriggeredSequence());
        }
    }

    // decays the counter every decayIntervalSeconds while not triggered
    private IEnumerator DecayCoroutine()
    {
        while (!secretTriggered && counter > 0)
        {
            // wait for decayIntervalSeconds
            float t0 = Time.time;
            // Uses scaled time, so a zero timeScale halts decay.
            while (Time.time - t0 < decayIntervalSeconds)
            {
                yield return null;
            }

            // after the interval passed, if lastPressedTime is older than interval (i.e., no press inside last interval) decay 1
            if ((Time.time - lastPressedTime) >= decayIntervalSeconds)
            {
                counter = Mathf.Max(0, counter - 1);
                ApplyScaleVisuals();
            }

            // loop continues; small delay to avoid tight loop
            yield return null;
        }

        // decay coroutine ends when triggered or counter zero
        decayCoroutine = null;
    }

    // Apply visuals: scale the target from baseScale to maxScale depending on counter
    private void ApplyScaleVisuals()
    {
        // maxCounter must be above zero or t becomes NaN or infinite. At counter 4 of 10, scale is
        // lerp(1, 2.5, 0.4) = 1.6.
        float t = (float)counter / maxCounter;
        float s = Mathf.Lerp(baseScale, maxScale, t);
        // scaleTargets must be assigned in the inspector; a null list throws here.
        foreach ( Transform obj in scaleTargets)
        {
            if (obj != null)
            {
                obj.localScale = new Vector3(s, s, s);
            }
        }
    }

    // Sequence executed when secret triggered
    private IEnumerator SecretTriggeredSequence()
    {
        // 1) start transition animation (non-blocking) and wait its duration (or a safe default)
        float transDur = 0.25f;
        if (uiManager != null)
            transDur = uiManager.ShowSecretTransitionAndGetDuration(0.25f);

        // wait transition duration (or short minimum)
        float acc = 0f;
        // Waits at least 0.25 s even if the manager reports a shorter transition.
        while (acc < Mathf.Max(0.25f, transDur))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        // 2) hide transition backdrop (fade out) and clear transition flag
        uiManager?.HideActiveTransitionAndClearFlag();

        // 3) wait a fixed short delay so the player can read the transition
        acc = 0f;
        while (acc < timeToSecretBlockScreenPanel)
        {
            acc += Time.deltaTime;
            yield return null;
        }

        // 4) show the block screen panel (UIManager will also ensure hiding of background interactions)
        uiManager?.ShowBlockScreen();

        // 5) wait configured time so the user sees the backdrop then quit
        acc = 0f;
        while (acc < timeToCloseGame)
        {
            acc += Time.deltaTime;
            yield return null;
        }

        // 6) quit application
        Application.Quit();
    }

}
