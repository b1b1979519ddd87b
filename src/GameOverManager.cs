/*
 * Builds the game-over screen from the results held in GameSessionData. On Start it plays a
 * scene-start transition, writes the won and attempted count, time played and chaos value into the
 * text fields that are assigned, and shows a visual chosen by the stored tier name. The restart
 * and main-menu buttons both run one coroutine: it plays an end transition, waits, shows a block
 * screen, waits again and loads the named scene. Steps that use an unassigned UI reference or
 * UIManager are skipped.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.SceneManagement;
using TMPro;
using System.Collections;

public class GameOverManager : MonoBehaviour
{
    [Header("UI References")]
    [SerializeField] private TextMeshProUGUI finalScoreText;
    [SerializeField] private TextMeshProUGUI totalTimeText;
    [SerializeField] private TextMeshProUGUI chaosText;
    [Header("Tier Visual (prefab-based)")]
    [Tooltip("Parent transform where the tier prefab will be instantiated. If null, a holder will be created under this GameObject.")]
    [SerializeField] private Transform tierPrefabParent;

    [Tooltip("Prefab or scene instance to represent Flow tier on the GameOver screen.")]
    [SerializeField] private GameObject flowTierPrefab;

    [Tooltip("Prefab or scene instance to represent Grind tier on the GameOver screen.")]
    [SerializeField] private GameObject grindTierPrefab;

    [Tooltip("Prefab or scene instance to represent Crunch tier on the GameOver screen.")]
    [SerializeField] private GameObject crunchTierPrefab;
    // currently shown tier visual
    private GameObject activeTierInstance;

    [Header("Buttons")]
    [SerializeField] private Button restartButton;
    [SerializeField] private Button mainMenuButton;

    [Header("Scene Names")]
    [SerializeField] private string gameSceneName = "GameScene";
    [SerializeField] private string mainMenuSceneName = "MainMenu";

    [Header("Timings")]
    [SerializeField] private float timeBeforeBlockScreenAfterEndTransition = 1f;
    [SerializeField] private float timeToNextSceneAfterBlock = 1f;

    [SerializeField] private UIManager uiManager;

    void Start()
    {
        // The coroutine runs up to its first yield inside this call, so the transition is
        // requested before the texts and tier visual are set.
        StartCoroutine(PlaySceneStartTransitionOnce());

        // Use GameSessionData static fields captured at last game-over
        if (finalScoreText != null)
            finalScoreText.text = $"Games Won: {GameSessionData.successfulGames} / {GameSessionData.totalAttempts}";


        if (totalTimeText != null)
            totalTimeText.text = $"Time Played: {GameSessionData.GetTimePlayedString()}";

        if (chaosText != null)
            chaosText.text = $"Chaos: {GameSessionData.chaosFactor:F2}";

        SpawnTierPrefabForFinalTier();

        if (restartButton != null) restartButton.onClick.AddListener(OnRestart);
        if (mainMenuButton != null) mainMenuButton.onClick.AddListener(OnMainMenu);
    }

    private IEnumerator PlaySceneStartTransitionOnce()
    {
        if (uiManager == null) yield break;
        float dur = uiManager.ShowRandomSceneStartTransitionAndGetDuration(0.25f);
        float acc = 0f;
        // The wait lasts at least 0.05 s, even when the returned duration is zero or negative. It
        // counts scaled frame time, so it stretches or shrinks with Time.timeScale.
        while (acc < Mathf.Max(0.05f, dur))
        {
            acc += Time.deltaTime;
            yield return null;
        }
        uiManager.HideActiveTransitionAndClearFlag();
    }

    private void SpawnTierPrefabForFinalTier()
    {
        // An assigned parent wins. Otherwise a direct child named TierPrefabHolder is reused, or
        // one is created with SetParent(..., false) so that it keeps an identity local transform
        // under this object.
        Transform parent = tierPrefabParent != null ? tierPrefabParent : transform;
        if (tierPrefabParent == null)
        {
            Transform existing = transform.Find("TierPrefabHolder");
            if (existing != null) parent = existing;
            else
            {
                GameObject holder = new GameObject("TierPrefabHolder");
                holder.transform.SetParent(transform, false);
                parent = holder.transform;
            }
        }

        // Remove previous instance if present
        if (activeTierInstance != null)
        {
            Destroy(activeTierInstance);
            activeTierInstance = null;
        }

        string finalTier = GameSessionData.finalTierName;
        GameObject selectedPrefab = null;
        // The stored name is matched without regard to case, so "crunch" selects the Crunch
        // visual. A name matching none of the three leaves selectedPrefab null, and nothing is
        // shown.
        if (string.Equals(finalTier, "Flow", System.StringComparison.OrdinalIgnoreCase))
            selectedPrefab = flowTierPrefab;
        else if (string.Equals(finalTier, "Grind", System.StringComparison.OrdinalIgnoreCase))
            selectedPrefab = grindTierPrefab;
        else if (string.Equals(finalTier, "Crunch", System.StringComparison.OrdinalIgnoreCase))
            selectedPrefab = crunchTierPrefab;

        if (selectedPrefab == null)
        {
            return;
        }

        // If prefab is a scene instance (has a valid scene) use it directly;
        // otherwise instantiate it.
        if (selectedPrefab.scene.IsValid())
        {
            // IsChildOf is also true for deeper descendants, so an object already nested anywhere
            // under parent keeps its place. Otherwise SetParent with false keeps its local
            // position, rotation and scale.
            activeTierInstance = selectedPrefab;
            // parent if needed
            if (!activeTierInstance.transform.IsChildOf(parent))
                activeTierInstance.transform.SetParent(parent, false);

            activeTierInstance.SetActive(true);
        }
        else
        {
            // A prefab asset has no valid scene, so it is cloned under parent with its local
            // transform kept. It is then activated, so a prefab saved inactive still appears.
            activeTierInstance = Instantiate(selectedPrefab, parent, false);
            activeTierInstance.SetActive(true);
        }
    }

    private void OnRestart()
    {
        StartCoroutine(RunEndTransitionThenLoad(gameSceneName));
    }

    private void OnMainMenu()
    {
        StartCoroutine(RunEndTransitionThenLoad(mainMenuSceneName));
    }

    /// <summary>
    /// The delay before loading is the transition time (at least 0.25 s) plus the two configured
    /// waits. For example, a 0.6 s transition with both waits at 1 s loads after about 2.6 s.
    /// Without a UIManager the same timing runs with no visuals.
    /// </summary>
    private IEnumerator RunEndTransitionThenLoad(string sceneName)
    {
        float transDur = 0.25f;
        if (uiManager != null)
            transDur = uiManager.ShowRandomEndTransitionAndGetDuration(0.25f);

        float acc = 0f;
        while (acc < Mathf.Max(0.25f, transDur))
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

        SceneManager.LoadScene(sceneName);
    }

    void OnDestroy()
    {
        if (restartButton != null) restartButton.onClick.RemoveListener(OnRestart);
        if (mainMenuButton != null) mainMenuButton.onClick.RemoveListener(OnMainMenu);
    }
}
