/*
 * Runs the main menu. On Start it plays a scene-start transition, starts menu music, wires the
 * buttons and hides both panels and the Return button. Start plays an end transition, then a block
 * screen, then loads the game scene. How To Play and Credits each play a mid transition while a
 * separate timer, running alongside it, hides the menu items and shows the chosen panel with the
 * Return button. Return cancels a pending show timer and reverses this through its own hide timer,
 * and the secret button forwards to the assigned SecretButton.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using System.Collections;

public class MainMenuManager : MonoBehaviour
{
    [Header("Buttons")]
    [SerializeField] private Button startButton;
    [SerializeField] private Button howToPlayButton;
    [SerializeField] private Button creditsButton;
    [SerializeField] private Button secretButton;

    [SerializeField] private Button returnButton;

    [Header("Panels")]
    [SerializeField] private GameObject howToPlayPanel;
    [SerializeField] private GameObject creditsPanel;

    [Tooltip("How long to wait before hiding panel on Return (counts concurrently with transition). Zero = hide immediately")]
    [SerializeField] private float timeToHidePanelOnReturn = 0f;

    [Header("Scenes")]
    [SerializeField] private string gameSceneName = "GameScene";

    [Header("Menu Items to hide/show")]
    [Tooltip("Top-level menu items that should be hidden when showing a panel (e.g., Start, HowToPlay, Credits).")]
    [SerializeField] List<GameObject> menuItems = new List<GameObject>();

    [Header("Timings")]
    [Tooltip("How long after pressing Start to show the block screen (seconds)")] [SerializeField] private float timeBeforeBlockScreenAfterEndTransition = 1f;
    [Tooltip("Time from block screen to next scene load")] [SerializeField] private float timeToNextSceneAfterBlock = 1f;
    [Tooltip("How long to wait after MidTransition to show HowToPlay or Credits panels (counts concurrently with transition)")] [SerializeField] private float timeToShowHowToPlay = 0.5f;
    /// <summary>
    /// Same role as timeToShowHowToPlay, for the Credits panel.
    /// </summary>
    [SerializeField] private float timeToShowCredits = 0.5f;

    [Header("Secret settings")]
    [SerializeField] private SecretButton secretController;

    [Header("UI Manager")]
    [SerializeField] private UIManager uiManager;

    // runtime coroutine handles for panel-show timer
    private Coroutine currentPanelTimer;
    /// <summary>
    /// Written and cleared, but never read.
    /// </summary>
    private GameObject currentPanelShown;

    void Start()
    {
        // play scene-start transition (runtime) before anything else
        StartCoroutine(PlaySceneStartTransitionOnce());

        // Main menu music
        AudioManager.Instance?.PlayMenuMusic(null, false);

        if (startButton != null) startButton.onClick.AddListener(OnStartPressed);
        if (howToPlayButton != null) howToPlayButton.onClick.AddListener(OnHowToPlayPressed);
        if (creditsButton != null) creditsButton.onClick.AddListener(OnCreditsPressed);
        if (secretButton != null) secretButton.onClick.AddListener(OnSecretPressed);
        if (returnButton != null) returnButton.onClick.AddListener(OnReturnPressed);

        // Panels and the Return button start hidden, so only the menu items are visible until a
        // panel timer runs.
        if (howToPlayPanel != null) howToPlayPanel.SetActive(false);
        if (creditsPanel != null) creditsPanel.SetActive(false);

        if (returnButton != null) returnButton.gameObject.SetActive(false);
    }

    // Play scene-start transition (random swap) and wait until it finishes, then hide it
    private IEnumerator PlaySceneStartTransitionOnce()
    {
        if (uiManager == null) yield break;

        float dur = uiManager.ShowRandomSceneStartTransitionAndGetDuration(0.25f);
        float acc = 0f;
        // The wait lasts at least 0.05 s, even for a zero duration, and counts scaled frame time.
        while (acc < Mathf.Max(0.05f, dur))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        uiManager.HideActiveTransitionAndClearFlag();
    }

    private void OnStartPressed()
    {
        StartCoroutine(StartGameSequence());
    }

    /// <summary>
    /// Time to load is the end transition (at least 0.25 s) plus the two configured waits; for
    /// example 0.4 + 1 + 1 = 2.4 s. Without a UIManager the waits still run and only the visuals
    /// are skipped.
    /// </summary>
    private IEnumerator StartGameSequence()
    {
        float transitionDuration = 0.25f;
        if (uiManager != null)
            transitionDuration = uiManager.ShowRandomEndTransitionAndGetDuration(0.25f);

        float acc = 0f;
        while (acc < Mathf.Max(0.25f, transitionDuration))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        uiManager?.HideActiveTransitionAndClearFlag();

        acc = 0f;
        while (acc < timeBeforeBlockScreenAfterEndTransition)
        {
            acc += Time.deltaTime;
            yield return null;
        }

        uiManager?.ShowBlockScreen();

        acc = 0f;
        while (acc < timeToNextSceneAfterBlock)
        {
            acc += Time.deltaTime;
            yield return null;
        }

        SceneManager.LoadScene(gameSceneName);
    }

    private void OnHowToPlayPressed()
    {
        StartCoroutine(StartMidTransitionAndPanel(timeToShowHowToPlay, howToPlayPanel));
    }

    private void OnCreditsPressed()
    {
        StartCoroutine(StartMidTransitionAndPanel(timeToShowCredits, creditsPanel));
    }

    /// <summary>
    /// The transition and the panel timer run side by side. With a 0.25 s transition and a
    /// timeToShow of 0.5 s, the transition is hidden at 0.25 s and the panel appears at 0.5 s.
    /// </summary>
    private IEnumerator StartMidTransitionAndPanel(float timeToShow, GameObject panelToShow)
    {
        // Begin mid transition (visual)
        float transitionDuration = 0.25f;
        if (uiManager != null)
            transitionDuration = uiManager.ShowRandomTransitionAndGetDuration(0.25f);

        // Start the panel timer concurrently
        if (currentPanelTimer != null)
            StopCoroutine(currentPanelTimer);

        currentPanelTimer = StartCoroutine(PanelShowTimer(timeToShow, panelToShow));

        // Wait for transition to complete before hiding transition visuals
        float acc = 0f;
        while (acc < Mathf.Max(0.25f, transitionDuration))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        // Hide the active transition visual (flag-aware)
        uiManager?.HideActiveTransitionAndClearFlag();
    }

    private IEnumerator PanelShowTimer(float timeToShow, GameObject panelToShow)
    {
        // wait timeToShow (counts concurrently)
        float acc = 0f;
        // Negative times act as zero. At zero the loop is skipped and the panel appears within the
        // StartCoroutine call.
        while (acc < Mathf.Max(0f, timeToShow))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        // hide menu items then show panel and return button
        SetMenuItemsActive(false);

        if (panelToShow != null) panelToShow.SetActive(true);
        if (returnButton != null) returnButton.gameObject.SetActive(true);

        currentPanelShown = panelToShow;
        // Clearing the handle marks that no show is pending, so a later Return has nothing to
        // stop.
        currentPanelTimer = null;
    }

    private void OnReturnPressed()
    {
        // Cancel any pending panel timer so the panel is not shown after returning
        if (currentPanelTimer != null)
        {
            StopCoroutine(currentPanelTimer);
            currentPanelTimer = null;
        }

        // Start return transition and hide the panel after timeout
        StartCoroutine(PanelHideAndTransition());
    }

    private IEnumerator PanelHideAndTransition()
    {
        // Start a hide timer concurrently (timeToHidePanelOnReturn)
        StartCoroutine(PanelHideTimer(timeToHidePanelOnReturn));

        // Begin mid transition visual (same mid transition used when opening panels)
        float transitionDuration = 0.25f;
        if (uiManager != null)
            transitionDuration = uiManager.ShowRandomTransitionAndGetDuration(0.25f);

        // Wait for transition to complete
        float acc = 0f;
        while (acc < Mathf.Max(0.25f, transitionDuration))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        uiManager?.HideActiveTransitionAndClearFlag();
    }

    private IEnumerator PanelHideTimer(float timeToHide)
    {
        float acc = 0f;
        while (acc < Mathf.Max(0f, timeToHide))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        // Hide panels and return button
        if (howToPlayPanel != null) howToPlayPanel.SetActive(false);
        if (creditsPanel != null) creditsPanel.SetActive(false);
        if (returnButton != null) returnButton.gameObject.SetActive(false);

        // Restore menu items
        SetMenuItemsActive(true);

        currentPanelShown = null;
    }

    private void OnSecretPressed()
    {
        // Without an assigned controller the press does nothing.
        if (secretController != null)
        {
            secretController.OnSecretPressed();
        }
    }

    /// <summary>
    /// Set all entries in the configured menuItems list to active or inactive.
    /// </summary>
    private void SetMenuItemsActive(bool active)
    {
        // A null list is skipped rather than throwing.
        if (menuItems == null) return;
        foreach (var go in menuItems)
        {
            if (go == null) continue;
            go.SetActive(active);
        }
    }

    void OnDestroy()
    {
        if (startButton != null) startButton.onClick.RemoveListener(OnStartPressed);
        if (howToPlayButton != null) howToPlayButton.onClick.RemoveListener(OnHowToPlayPressed);
        if (creditsButton != null) creditsButton.onClick.RemoveListener(OnCreditsPressed);
        if (secretButton != null) secretButton.onClick.RemoveListener(OnSecretPressed);
        if (returnButton != null) returnButton.onClick.RemoveListener(OnReturnPressed);
        // Stops a panel timer that is still counting when the menu object is destroyed.
        if (currentPanelTimer != null) StopCoroutine(currentPanelTimer);
    }
}
