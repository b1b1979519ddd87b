using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Main Game Manager: lifecycle, microgames sequencing, difficulty, lives and shop.
/// Transitions run simultaneously with preload/instantiate of next microgame.
/// </summary>
public class GameManager : MonoBehaviour
{
    public enum GameMode { Endless, FinishAllMicrogames }

    [Header("Game Flow & Difficulty")]
    [SerializeField] private GameMode gameMode = GameMode.Endless;

    [Header("Lives (Passion)")]
    [SerializeField] private int maxPassion = 3;
    [SerializeField] private int gamesPerTier = 5;

    [Header("Continuous Chaos Factor")]
    [SerializeField] private bool isChaosFactorActive = true;
    [SerializeField] private float baseChaosFactor = 1.0f;
    [SerializeField] private float chaosIncreasePerSuccessfulGame = 0.05f;
    [SerializeField] private float maxChaosFactor = 2.0f;

    [Header("Shop Settings")]
    [SerializeField] private bool isShopActive = false;
    [Tooltip("Number of successful microgames that must pass before a shop may appear (shop does not count).")]
    [SerializeField] private int gamesBetweenShops = 5;
    [SerializeField] private float shopDisplayTime = 5f;
    [SerializeField] private bool forceNextGameIsShop = false;

    [Header("Transition")]
    [Tooltip("Minimum time (seconds) to show transition while preloading/instantiating content.")]
    [SerializeField] private float minTransitionTime = 0.25f;

    [Header("Breather (used after each microgame, optional at start)")]
    [Tooltip("Breather panel prefab - a simple UI panel the player sees between games.")]
    [SerializeField] private GameObject breatherPanelPrefab;
    [Tooltip("BreatherDuration = how long Breather remains visible (Duration).")]
    [SerializeField] private float breatherDuration = 2f;
    [Tooltip("Breather TimeToStartTransition = how long after breather appears to start the Transition (TimeTo).")]
    [SerializeField] private float breatherTimeToStartTransition = 1f;
    [Tooltip("Parent transform for the breather (optional). If null, breather will be parented to endPanelParent or microgame's transform.")]
    [SerializeField] private Transform breatherParent;
    [Tooltip("If true, show a breather at the start of the session as well.")]
    [SerializeField] private bool useBreatherAtStart = false;

    [Header("Selection (prevent recent repeats)")]
    [Tooltip("If true, a microgame that was just selected will not be selected again for 'recentRepeatBuffer' picks.")]
    [SerializeField] private bool preventRecentRepeats = true;
    [Tooltip("How many subsequent microgames a selected microgame will be prevented from appearing (default 2).")]
    [SerializeField] private int recentRepeatBuffer = 2;

    [Header("Debug / Testing")]
    [SerializeField] private bool overrideTierInInspector = false;
    [SerializeField] private MicrogameBase.DifficultyTier inspectorTier = MicrogameBase.DifficultyTier.Flow;

    [Header("GameOver")]
    [SerializeField] private float endTransitionBufferBeforeBlock = 1.0f;
    [SerializeField] private float endTransitionBlockToLoadDelay = 1.0f;
    [SerializeField] private string gameOverSceneName = "GameOverScene";

    [Header("Scene References")]
    [SerializeField] private UIManager uiManager;
    [SerializeField] private Transform microgameParent;
    [SerializeField] private Transform instructionSpawnPoint;
    [SerializeField] private Transform endPanelParent;

    [Header("Microgame Library")]
    [SerializeField] private List<MicrogameBase> availableMicrogames;

    // ----------------- private state ------------------
    private int currentPassion;
    private int totalMicrogameAttempts;
    private int successfulMicrogamesCount;
    private float globalChaosFactor;

    private MicrogameBase currentMicrogameInstance;
    private GameObject currentInstructionInstance;

    private List<MicrogameBase> remainingMicrogames;
    private bool isGameRunning;
    private bool shopExitSignalReceived;
    private bool lastWasShop = false;
    private float sessionStartTime;

    // --- selection lists ---
    private List<MicrogameBase> allowedToSpawn = new List<MicrogameBase>();
    private Queue<MicrogameBase> notAllowedQueue = new Queue<MicrogameBase>();

    private MicrogameBase.DifficultyTier currentTier;

    // ----------------- preload / transition / flags ------------------
    private MicrogameBase preloadedMicrogamePrefab;
    private MicrogameBase preloadedMicrogameInstance;
    private bool preloadedWasUsed = false;

    private bool instructionShown = false;
    private GameObject instructionInstanceReference;
    private Coroutine instructionShowCoroutine;

    private bool preventMicrogameDestructionThisCycle = false;
    private bool skipNextCycleMidTransition = false;

    [SerializeField] private bool debugTiming = true;
    private void LogT(string s)
    {
        if (!debugTiming) return;
        Debug.Log($"[GameManager {Time.time:F3}] {s}");
    }

    // --- optional external events ---
    public event System.Action<MicrogameBase.DifficultyTier> OnTierChanged;

    void Start()
    {
        if (uiManager == null) Debug.LogError("UIManager reference missing in GameManager!");
        StartGameLoop();
    }

    public void StartGameLoop()
    {
        currentPassion = maxPassion;
        globalChaosFactor = baseChaosFactor;
        totalMicrogameAttempts = 0;
        successfulMicrogamesCount = 0;
        isGameRunning = true;
        lastWasShop = false;
        sessionStartTime = Time.time;

        // With the inspector override on, the tier stays fixed for the whole session. Wins never
        // change it.
        if (overrideTierInInspector) SetTier(inspectorTier);
        else UpdateTierFromSuccessfulCount(invokeEvent: true);

        uiManager?.UpdateHUD(currentPassion, successfulMicrogamesCount, totalMicrogameAttempts, currentTier);

        // FinishAllMicrogames plays the library in list order, taking each entry from the front of
        // a copy of the list.
        if (gameMode == GameMode.FinishAllMicrogames)
            remainingMicrogames = new List<MicrogameBase>(availableMicrogames);

        // initialize selection lists before starting loop
        InitializeSelectionLists();

        AudioManager.Instance?.SwitchToTier(currentTier);
        StartCoroutine(GameLoopCoroutine());
    }

    // --- Selection list helpers ---
    private void InitializeSelectionLists()
    {
        allowedToSpawn.Clear();
        notAllowedQueue.Clear();

        if (availableMicrogames != null)
            allowedToSpawn.AddRange(availableMicrogames);

        // DEBUG: dump initial lists so selection behavior is verifiable
        LogSelectionState("InitializeSelectionLists");
    }

    private void LogSelectionState(string ctx = "")
    {
        if (!debugTiming) return;
        string allowedNames = allowedToSpawn != null ? string.Join(", ", allowedToSpawn.ConvertAll(x => x ? x.name : "<null>")) : "<null>";
        string notNames = notAllowedQueue != null ? string.Join(", ", new List<MicrogameBase>(notAllowedQueue).ConvertAll(x => x ? x.name : "<null>")) : "<null>";
        Debug.Log($"[GM] {ctx} Allowed: {allowedNames} | NotAllowedQueue: {notNames} (buffer={recentRepeatBuffer})");
    }

    // ------------- Passion & tier API -----------------
    public void ChangePassion(int delta)
    {
        int oldPassion = currentPassion;
        // Passion is clamped to 0..maxPassion, so gains beyond the maximum are lost.
        currentPassion = Mathf.Clamp(currentPassion + delta, 0, maxPassion);
        uiManager?.AnimatePassionChange(oldPassion, currentPassion);
        uiManager?.UpdateHUD(currentPassion, successfulMicrogamesCount, totalMicrogameAttempts, currentTier); // IMPORTANT: update HUD on passion changes
        if (currentPassion <= 0 && isGameRunning) isGameRunning = false;
    }

    public void AddPassion(int amount) { if (amount > 0) ChangePassion(amount); }
    public void RemovePassion(int amount) { if (amount > 0) ChangePassion(-amount); }

    public void SetTier(MicrogameBase.DifficultyTier tier, bool invokeEvent = true)
    {
        // Setting the tier it already has does nothing: no HUD refresh, no audio switch and no
        // event.
        if (currentTier == tier) return;
        currentTier = tier;
        uiManager?.UpdateHUD(currentPassion, successfulMicrogamesCount, totalMicrogameAttempts, currentTier);
        AudioManager.Instance?.SwitchToTier(currentTier);
        if (invokeEvent) OnTierChanged?.Invoke(currentTier);
    }

    // ---------------- MAIN GAME LOOP (handles transitions, breather, preload...) ----------------
    private IEnumerator GameLoopCoroutine()
    {
        // --- INITIALIZATION: preselect & preload first selectable microgame and run first transition ---
        preloadedMicrogamePrefab = SelectNextMicrogame();
        if (preloadedMicrogamePrefab != null)
        {
            // create instance but keep it disabled (PreloadForTransition disables it)
            preloadedMicrogameInstance = Instantiate(preloadedMicrogamePrefab, Vector3.zero, Quaternion.identity, microgameParent);
            preloadedMicrogameInstance.PreloadForTransition();
            preloadedWasUsed = false;
        }

        // Start-level transition (preload-aware) — covers initial load from menu to first microgame
        float startTransitionDur = uiManager != null ? uiManager.ShowRandomSceneStartTransitionAndGetDuration(0.25f) : minTransitionTime;
        float effectiveStartTransitionDur = Mathf.Max(minTransitionTime, startTransitionDur);
        yield return DeltaWait(effectiveStartTransitionDur);
        uiManager?.HideActiveTransitionAndClearFlag();

        // avoid second mid-transition this cycle
        skipNextCycleMidTransition = true;

        // Optional start breather
        if (useBreatherAtStart && breatherPanelPrefab != null)
        {
            // With neither parent set, this parents to null, which places the breather at the
            // scene root.
            GameObject startBreather = Instantiate(breatherPanelPrefab, breatherParent != null ? breatherParent : endPanelParent, false);
            // Show breather for breatherDuration
            yield return DeltaWait(breatherDuration);
            if (startBreather != null) Destroy(startBreather);
        }

        // ---------------- MAIN LOOP ----------------
        while (isGameRunning && currentPassion > 0)
        {
            bool needsShop = CheckForShopTrigger();
            if (needsShop)
            {
                yield return StartCoroutine(RunShopState());
                lastWasShop = true;
                // After shop, update HUD and give a tiny breather
                uiManager?.UpdateHUD(currentPassion, successfulMicrogamesCount, totalMicrogameAttempts, currentTier);
                yield return DeltaWait(0.25f);
                continue;
            }

            // Resolve microgame prefab for this cycle:
            MicrogameBase prefabForThisCycle = null;
            bool usingPreloadedAsCurrent = false;
            // The preload is consumed at most once: preloadedWasUsed blocks reuse until
            // PreloadNextAfterDelay replaces it. When the preload is missing, a fresh selection is
            // made instead.
            if (preloadedMicrogameInstance != null && !preloadedWasUsed)
            {
                // Use preloaded instance
                currentMicrogameInstance = preloadedMicrogameInstance;
                prefabForThisCycle = preloadedMicrogamePrefab;
                preloadedWasUsed = true;
                usingPreloadedAsCurrent = true;
                LogT("Using preloaded microgame instance for current cycle.");
            }
            else
            {
                prefabForThisCycle = SelectNextMicrogame();
                // A null prefab means the pool is exhausted, which happens in FinishAllMicrogames
                // mode or with an empty library. The loop then ends and goes to EndGame.
                if (prefabForThisCycle == null) break;
            }

            // preselect & determine the next prefab (peek without registering)
            MicrogameBase peekNextPrefab = PeekNextMicrogame();

            totalMicrogameAttempts++;

            // Main transition between games (Mid-transition)
            float mainTransitionDuration;
            // This flag is set after the start transition and after each normal cycle. In those
            // cases only minTransitionTime elapses here, because a transition has already played.
            if (skipNextCycleMidTransition)
            {
                mainTransitionDuration = minTransitionTime;
                skipNextCycleMidTransition = false;
                LogT("Skipping mid-transition visual this cycle (flag set).");
            }
            else
            {
                mainTransitionDuration = uiManager != null ? uiManager.ShowRandomTransitionAndGetDuration(0.25f) : minTransitionTime;
            }
            float effectiveTransitionDur = Mathf.Max(minTransitionTime, mainTransitionDuration);

            // Instantiate the chosen microgame if not using preloaded as current
            if (!usingPreloadedAsCurrent)
            {
                currentMicrogameInstance = Instantiate(prefabForThisCycle, Vector3.zero, Quaternion.identity, microgameParent);
                currentMicrogameInstance.PreloadForTransition();
            }

            // start instruction timer while transition plays
            instructionShown = false;
            instructionInstanceReference = null;
            // Stops a timer left over from an earlier cycle, so it cannot spawn an instruction for
            // the wrong microgame.
            if (instructionShowCoroutine != null) { StopCoroutine(instructionShowCoroutine); instructionShowCoroutine = null; }
            instructionShowCoroutine = StartCoroutine(InstructionShowTimer(currentMicrogameInstance));

            // wait for transition duration
            yield return DeltaWait(effectiveTransitionDur);

            // Hide/finish transition
            uiManager?.HideActiveTransitionAndClearFlag();

            // Waits until the instruction has been shown by InstructionShowTimer, or until there
            // is no instruction to show. A destroyed microgame also ends the wait, so the loop
            // cannot hang on a missing instance.
            yield return new WaitUntil(() =>
            {
                if (currentMicrogameInstance == null) return true;
                bool hasInstruction = currentMicrogameInstance.GetInstructionObject() != null;
                return instructionShown || !hasInstruction;
            });

            // Fallback for a timer that has not yet flagged the instruction as shown. The
            // instruction is spawned here so it still appears exactly once before play starts.
            if (!instructionShown && currentMicrogameInstance != null)
            {
                var pf = currentMicrogameInstance.GetInstructionObject();
                if (pf != null)
                {
                    if (instructionSpawnPoint != null) instructionInstanceReference = Instantiate(pf, instructionSpawnPoint, false);
                    else instructionInstanceReference = Instantiate(pf);
                }
                instructionShown = true;
            }

            float instructionDur = currentMicrogameInstance != null ? currentMicrogameInstance.GetInstructionDuration() : 0f;
            if (instructionDur > 0f) yield return DeltaWait(instructionDur);
            if (instructionInstanceReference != null) { Destroy(instructionInstanceReference); instructionInstanceReference = null; }
            // Only the handle is cleared here. By this point the timer has already finished or
            // bailed out, because instructionShown was true.
            if (instructionShowCoroutine != null) { instructionShowCoroutine = null; }

            // Start the microgame
            bool microgameFinished = false;
            bool playerWon = false;
            uiManager?.StartTrackingTimer(currentMicrogameInstance, null);

            MicrogameBase.GameResultHandler handler = null;
            // The handler unsubscribes itself, so a microgame that raises OnGameEnd more than once
            // cannot flip the result after the loop moves on.
            handler = (success) =>
            {
                playerWon = success;
                microgameFinished = true;
                if (currentMicrogameInstance != null) currentMicrogameInstance.OnGameEnd -= handler;
            };
            if (currentMicrogameInstance != null) currentMicrogameInstance.OnGameEnd += handler;

            currentMicrogameInstance?.StartMicrogame(currentTier, globalChaosFactor);

            yield return new WaitUntil(() => microgameFinished);

            // After microgame ended: spawn end panel
            GameObject endPanelPrefab = currentMicrogameInstance != null ? currentMicrogameInstance.GetEndPanelPrefab(playerWon) : null;
            GameObject endPanelInstance = null;
            if (endPanelPrefab != null)
            {
                if (currentMicrogameInstance != null && currentMicrogameInstance.ShouldSpawnEndPanelsInsideMicrogame())
                    endPanelInstance = Instantiate(endPanelPrefab, currentMicrogameInstance.transform, false);
                else if (endPanelParent != null)
                    endPanelInstance = Instantiate(endPanelPrefab, endPanelParent, false);
                else endPanelInstance = Instantiate(endPanelPrefab);
            }

            // Spawn breather now (it will remain while everything else runs)
            GameObject activeBreather = null;
            if (breatherPanelPrefab != null)
            {
                // The breather is parented to the end panel only when breatherParent is unset. In
                // that case it is destroyed along with the end panel.
                var parentForBreather = breatherParent != null ? breatherParent : (endPanelInstance != null ? endPanelInstance.transform : endPanelParent);
                activeBreather = Instantiate(breatherPanelPrefab, parentForBreather, false);
            }

            // Prepare coordination flags
            bool transitionDone = false;
            bool preloadDone = false;

            // If playerWon is false and currentPassion (after the fail) will be <= 0 => GAME OVER.
            bool willBeGameOver = !playerWon && (currentPassion - 1) <= 0;

            // On game over, no next microgame is preloaded and no transition is started. The lost
            // microgame is kept on screen while the end flow runs.
            if (willBeGameOver)
            {
                // GAME OVER path: do NOT show mid-transition for the next game and do NOT preload.
                // We mark flags done so the coroutine continues, but prevent destroying this cycle object.
                LogT("Will be GAME OVER this cycle: skipping mid-transition and preload; proceeding to end flow.");
                transitionDone = true;
                preloadDone = true;

                // If there is a preloadedInstance from a previous cycle left unused, destroy it now to avoid leaking objects.
                if (preloadedMicrogameInstance != null && preloadedMicrogameInstance != currentMicrogameInstance)
                {
                    Destroy(preloadedMicrogameInstance.gameObject);
                    preloadedMicrogameInstance = null;
                    preloadedMicrogamePrefab = null;
                    preloadedWasUsed = false;
                }

                // remove breather
                if (activeBreather != null) { Destroy(activeBreather); activeBreather = null; }

                // mark that we will NOT destroy current microgame in DestroyMicrogameAfterDelay (we want it to stay during GameOver)
                preventMicrogameDestructionThisCycle = true;
            }
            else
            {
                // normal path: set skip flag so next cycle doesn't show mid-transition (we may use preloaded)
                skipNextCycleMidTransition = true;

                // Start transition now (so transition triggers even if player loses)
                StartCoroutine(StartTransitionAfterDelay(breatherTimeToStartTransition, () =>
                {
                    transitionDone = true;
                }));

                // Start preloading after breatherDuration seconds
                StartCoroutine(PreloadNextAfterDelay(breatherDuration, peekNextPrefab, () =>
                {
                    preloadDone = true;
                }));
            }

            // Start destroy/cleanup flow for this cycle's microgame and end panel (but only if not game over) :
            float endDuration = currentMicrogameInstance != null ? currentMicrogameInstance.GetMicrogameEndDuration() : 0f;
            bool microgameDestroyed = false;

            if (!willBeGameOver)
            {
                StartCoroutine(DestroyMicrogameAfterDelay(endDuration, endPanelInstance, () =>
                {
                    microgameDestroyed = true;
                }));
            }
            else
            {
                // For game over we already set microgameDestroyed true because we won't destroy this cycle's objs
                microgameDestroyed = true;
            }

            // Wait until destroy and preload and transition complete
            yield return new WaitUntil(() => microgameDestroyed && preloadDone && transitionDone);

            // destroy active breather if still present (safety)
            if (activeBreather != null) Destroy(activeBreather);

            // handle rewards/penalties
            if (playerWon)
            {
                successfulMicrogamesCount++;
                UpdateChaosOnSuccess();
                if (!overrideTierInInspector) UpdateTierFromSuccessfulCount(invokeEvent: true);
                uiManager?.UpdateHUD(currentPassion, successfulMicrogamesCount, totalMicrogameAttempts, currentTier);
            }
            else
            {
                // Losing a life is applied after the end flow. The game-over case was already
                // handled by willBeGameOver, and the while condition then exits the loop.
                ChangePassion(-1);
            }

            // Only a win moves the count on, so a loss keeps the shop closed at the same count.
            if (playerWon) lastWasShop = false;
            yield return DeltaWait(0.5f);
        } // end while

        // exit loop -> end game
        EndGame();
    }

    // --------------------------
    // Helper coroutines used by main loop
    // --------------------------

    private IEnumerator StartTransitionAfterDelay(float delay, System.Action onComplete)
    {
        if (delay > 0f)
            yield return DeltaWait(delay);

        float transitionDuration = uiManager != null ? uiManager.ShowRandomTransitionAndGetDuration(0.25f) : minTransitionTime;
        transitionDuration = Mathf.Max(minTransitionTime, transitionDuration);
        yield return DeltaWait(transitionDuration);
        uiManager?.HideActiveTransitionAndClearFlag();
        onComplete?.Invoke();
    }

    private IEnumerator PreloadNextAfterDelay(float delay, MicrogameBase prefabToPreload, System.Action onComplete)
    {
        if (delay > 0f)
            yield return DeltaWait(delay);

        if (prefabToPreload != null)
        {
            // Register that this microgame has been "selected" for a future cycle — this updates the selection lists.
            RegisterPreloadedSelection(prefabToPreload);

            // An unused preload is discarded before it is overwritten, so at most one preloaded
            // instance exists at any time.
            if (preloadedMicrogameInstance != null && !preloadedWasUsed)
            {
                Destroy(preloadedMicrogameInstance.gameObject);
                preloadedMicrogameInstance = null;
                preloadedMicrogamePrefab = null;
            }

            preloadedMicrogamePrefab = prefabToPreload;
            preloadedMicrogameInstance = Instantiate(prefabToPreload, Vector3.zero, Quaternion.identity, microgameParent);
            preloadedMicrogameInstance.PreloadForTransition();
            preloadedWasUsed = false;
            LogT("Preloaded next microgame during breather: " + (prefabToPreload ? prefabToPreload.name : "<null>"));
        }

        onComplete?.Invoke();
    }

    /// <summary>
    /// Register a prefab that was selected for preload (moves it in allowed/notAllowed lists).
    /// This is used to account for the "preloaded" microgame so selection behaves as if it was used.
    /// </summary>
    private void RegisterPreloadedSelection(MicrogameBase prefab)
    {
        // FinishAllMicrogames takes the preloaded entry off the front of the remaining list, as
        // SelectNextMicrogame does, so each entry is played once.
        if (gameMode == GameMode.FinishAllMicrogames && remainingMicrogames != null && remainingMicrogames.Count > 0 && remainingMicrogames[0] == prefab)
            remainingMicrogames.RemoveAt(0);

        // When repeat prevention is off, the lists are not maintained at all. SelectNextMicrogame
        // then ignores them.
        if (!preventRecentRepeats || prefab == null) return;

        // make sure selected prefab is not in allowedToSpawn
        allowedToSpawn.Remove(prefab);

        // If prefab already in notAllowedQueue, no change required.
        bool already = false;
        foreach (var p in notAllowedQueue)
        {
            if (p == prefab) { already = true; break; }
        }

        if (!already)
        {
            notAllowedQueue.Enqueue(prefab);
        }

        // Keep the queue at the configured buffer size by moving the oldest back to allowed (if needed)
        while (notAllowedQueue.Count > Mathf.Max(0, recentRepeatBuffer))
        {
            var moved = notAllowedQueue.Dequeue();
            if (!allowedToSpawn.Contains(moved)) allowedToSpawn.Add(moved);
        }

        // DEBUG: dump list state after registration
        LogSelectionState("RegisterPreloadedSelection");
    }

    private IEnumerator DestroyMicrogameAfterDelay(float delay, GameObject endPanelInstance, System.Action onComplete)
    {
        if (delay > 0f) yield return DeltaWait(delay);

        // If we decided in advance that this cycle is a GameOver and we prevented destruction,
        // then we want to leave the microgame and just reparent/destroy the endPanel as needed.
        if (preventMicrogameDestructionThisCycle)
        {
            // If the endPanel wasn't reparented into microgame, destroy it now
            if (currentMicrogameInstance != null)
            {
                // An end panel parented inside the microgame is destroyed along with it. Only a
                // panel parented elsewhere needs its own Destroy call.
                if (endPanelInstance != null && endPanelInstance.transform.parent != currentMicrogameInstance.transform)
                    Destroy(endPanelInstance);
            }
            else
            {
                if (endPanelInstance != null) Destroy(endPanelInstance);
            }

            // reset flag and call onComplete so loop can advance to GameOver logic
            preventMicrogameDestructionThisCycle = false;
            onComplete?.Invoke();
            yield break;
        }

        if (currentMicrogameInstance != null)
        {
            if (endPanelInstance != null && endPanelInstance.transform.parent != currentMicrogameInstance.transform)
                Destroy(endPanelInstance);

            uiManager?.StopMicrogameTimer(true);
            Destroy(currentMicrogameInstance.gameObject);
            currentMicrogameInstance = null;
        }
        else if (endPanelInstance != null) Destroy(endPanelInstance);

        onComplete?.Invoke();
    }

    /// <summary>
    /// Show instruction after timeToShowInstruction seconds if still present & deltaTime.
    /// </summary>
    private IEnumerator InstructionShowTimer(MicrogameBase microgame)
    {
        if (microgame == null || microgame.GetInstructionObject() == null)
        {
            instructionShown = true;
            yield break;
        }

        float target = microgame.GetTimeToShowInstruction();
        float acc = 0f;

        // A non-positive delay spawns the instruction at once, without waiting even a frame.
        if (target <= 0f)
        {
            var pfInstantly = microgame.GetInstructionObject();
            if (pfInstantly != null)
            {
                if (instructionSpawnPoint != null) instructionInstanceReference = Instantiate(pfInstantly, instructionSpawnPoint, false);
                else instructionInstanceReference = Instantiate(pfInstantly);
            }
            instructionShown = true;
            yield break;
        }

        while (acc < target)
        {
            // Unity's overloaded == reports a destroyed microgame as null. In that case the wait
            // stops and the instruction is marked shown, so the main loop is not held up.
            if (microgame == null)
            {
                instructionShown = true;
                yield break;
            }
            acc += Time.deltaTime;
            yield return null;
        }

        var pf = microgame.GetInstructionObject();
        if (pf != null)
        {
            if (instructionSpawnPoint != null) instructionInstanceReference = Instantiate(pf, instructionSpawnPoint, false);
            else instructionInstanceReference = Instantiate(pf);
        }
        instructionShown = true;
    }

    /// <summary>
    /// Peek (without consuming) the next microgame so we plan preloading.
    /// - FinishAll mode: returns the first in remainingMicrogames if exists.
    /// - Endless: returns random respecting allowed/notAllowed if preventRecentRepeats true.
    /// </summary>
    private MicrogameBase PeekNextMicrogame()
    {
        if (gameMode == GameMode.FinishAllMicrogames)
        {
            if (remainingMicrogames != null && remainingMicrogames.Count > 0)
                return remainingMicrogames[0];
            return null;
        }

        if (preventRecentRepeats && availableMicrogames != null && availableMicrogames.Count > 0)
        {
            // This mirrors the selection rule without changing state: everything in the library
            // except the recent-repeat queue. If every entry is queued, it falls back to the full
            // library.
            var allowedCopy = new List<MicrogameBase>(availableMicrogames);
            foreach (var m in notAllowedQueue) allowedCopy.Remove(m);
            if (allowedCopy.Count == 0)
                allowedCopy = new List<MicrogameBase>(availableMicrogames);

            int idx = Random.Range(0, allowedCopy.Count);
            return allowedCopy[idx];
        }

        if (availableMicrogames == null || availableMicrogames.Count == 0) return null;
        int ri = Random.Range(0, availableMicrogames.Count);
        return availableMicrogames[ri];
    }

    /// <summary>
    /// Waits by accumulating scaled Time.deltaTime, so timeScale affects it. Zero or a negative
    /// value finishes at once without yielding.
    /// </summary>
    private IEnumerator DeltaWait(float seconds)
    {
        float acc = 0f;
        while (acc < seconds)
        {
            acc += Time.deltaTime;
            yield return null;
        }
    }

    // ---------------- Chaos / tier updates ----------------
    private void UpdateChaosOnSuccess()
    {
        if (!isChaosFactorActive) return;
        globalChaosFactor += chaosIncreasePerSuccessfulGame;
        // Each win adds 0.05 by default, capped at the maximum. Starting from 1.0, the cap of 2.0
        // is reached after 20 wins.
        globalChaosFactor = Mathf.Min(globalChaosFactor, maxChaosFactor);
    }

    private void UpdateTierFromSuccessfulCount(bool invokeEvent = false)
    {
        var prevTier = currentTier;

        // A gamesPerTier of zero or less is treated as 1 to avoid dividing by zero. With 5 per
        // tier: 0–4 wins give Flow, 5–9 give Grind, and 10 or more give Crunch.
        int tierIndex = successfulMicrogamesCount / Mathf.Max(1, gamesPerTier);

        // When there are no successful games yet, default to the lowest tier.
        if (tierIndex <= 0)
        {
            currentTier = MicrogameBase.DifficultyTier.Flow;
        }
        else
        {
            // tierIndex 1 -> Grind, 2+ -> Crunch
            currentTier = (tierIndex == 1) ? MicrogameBase.DifficultyTier.Grind : MicrogameBase.DifficultyTier.Crunch;
        }

        // always refresh HUD so initial UI shows the default tier
        uiManager?.UpdateHUD(currentPassion, successfulMicrogamesCount, totalMicrogameAttempts, currentTier);

        if (currentTier != prevTier)
        {
            if (invokeEvent) OnTierChanged?.Invoke(currentTier);
            Debug.Log($"[GM] Tier changed {prevTier} -> {currentTier} -- requesting AudioManager.SwitchToTier");
            AudioManager.Instance?.SwitchToTier(currentTier);
            if (prevTier == MicrogameBase.DifficultyTier.Flow && currentTier == MicrogameBase.DifficultyTier.Grind) uiManager?.PlayTierTransfer1To2();
            else if (prevTier == MicrogameBase.DifficultyTier.Grind && currentTier == MicrogameBase.DifficultyTier.Crunch) uiManager?.PlayTierTransfer2To3();
        }
        else
        {
            // still notify listeners of current tier if requested
            if (invokeEvent) OnTierChanged?.Invoke(currentTier);
        }
    }

    // ---------------- End of game ----------------
    private void EndGame()
    {
        isGameRunning = false;
        LogT("GAME OVER (transition flow)");

        // Time.time is scaled time, so the recorded play time includes any timeScale effects.
        float playTime = Time.time - sessionStartTime;
        GameSessionData.SaveSession(successfulMicrogamesCount, playTime, globalChaosFactor, currentTier, totalMicrogameAttempts);

        StartCoroutine(EndGameTransitionAndLoad());
    }

    private IEnumerator EndGameTransitionAndLoad()
    {
        float transDur = uiManager != null ? uiManager.ShowRandomEndTransitionAndGetDuration(0.25f) : minTransitionTime;
        transDur = Mathf.Max(minTransitionTime, transDur);

        float acc = 0f;
        while (acc < transDur) { acc += Time.deltaTime; yield return null; }

        uiManager?.HideActiveTransitionAndClearFlag();

        acc = 0f;
        while (acc < Mathf.Max(0f, endTransitionBufferBeforeBlock)) { acc += Time.deltaTime; yield return null; }

        uiManager?.ShowBlockScreen();

        acc = 0f;
        while (acc < Mathf.Max(0f, endTransitionBlockToLoadDelay)) { acc += Time.deltaTime; yield return null; }

        uiManager?.StopMicrogameTimer(true);

        // A non-empty scene name loads that scene. Otherwise the in-scene game-over UI is shown.
        if (!string.IsNullOrEmpty(gameOverSceneName))
            SceneManager.LoadScene(gameOverSceneName);
        else
            uiManager?.ShowGameOverUI(successfulMicrogamesCount);
    }

    // ----------------- Shop helpers -----------------
    private bool CheckForShopTrigger()
    {
        if (!isShopActive) return false;
        // The shop triggers on every multiple of gamesBetweenShops wins, for example at 5, 10 and
        // 15. lastWasShop stops it from opening again at the same count, until another win.
        bool needsByCount = successfulMicrogamesCount > 0 && gamesBetweenShops > 0 && (successfulMicrogamesCount % gamesBetweenShops == 0);
        bool forced = forceNextGameIsShop;
        // A forced shop is consumed once and also overrides the lastWasShop guard.
        if (forced) forceNextGameIsShop = false;
        // Without this guard, the win count stays the same after a shop, so the shop would reopen
        // every cycle.
        if (lastWasShop && !forced) return false;
        return needsByCount || forced;
    }

    /// <summary>
    /// Prefered selection: returns a MicrogameBase prefab chosen respecting allowed/notAllowed buffer logic.
    /// </summary>
    private MicrogameBase SelectNextMicrogame()
    {
        if (gameMode == GameMode.FinishAllMicrogames)
        {
            if (remainingMicrogames == null || remainingMicrogames.Count == 0)
                return null;
            var chosen = remainingMicrogames[0];
            remainingMicrogames.RemoveAt(0);
            return chosen;
        }

        // Endless mode
        if (availableMicrogames == null || availableMicrogames.Count == 0) return null;

        if (!preventRecentRepeats)
        {
            int idx = Random.Range(0, availableMicrogames.Count);
            return availableMicrogames[idx];
        }

        // PreventRecentRepeats logic:
        // if allowedToSpawn empty -> restore allowed (honoring notAllowed filter)
        if (allowedToSpawn == null) InitializeSelectionLists();

        // The selection lists are rebuilt from the library minus the recent-repeat queue.
        if (allowedToSpawn.Count == 0)
        {
            // prioritize microgames that are NOT in the notAllowed queue
            allowedToSpawn = new List<MicrogameBase>(availableMicrogames);

            // filter out those in the notAllowedQueue (so they don't reappear too soon)
            foreach (var p in notAllowedQueue)
            {
                allowedToSpawn.Remove(p);
            }
        }

        // If all available microgames are currently in notAllowedQueue (i.e. allowed empty),
        // move oldest from notAllowedQueue back into allowedToSpawn until allowed is non-empty.
        // This preserves the guarantee that a microgame can't return during the next "buffer" picks
        // while still ensuring the game can continue when the pool is small.
        while (allowedToSpawn.Count == 0 && notAllowedQueue.Count > 0)
        {
            var moved = notAllowedQueue.Dequeue();
            if (!allowedToSpawn.Contains(moved)) allowedToSpawn.Add(moved);
            LogT("Moved from notAllowed back to allowed (buffer overflow handling): " + moved?.name);
        }

        // If still empty (edge case: no available items), fallback to random from available list
        if (allowedToSpawn.Count == 0)
        {
            LogT("[GM] Selection fallback: allowed empty even after restoring; picking from full available list.");
            return availableMicrogames[Random.Range(0, availableMicrogames.Count)];
        }

        // pick from allowed randomly
        int indexPick = Random.Range(0, allowedToSpawn.Count);
        var selected = allowedToSpawn[indexPick];

        // move it out of allowed
        allowedToSpawn.RemoveAt(indexPick);

        // add to notAllowed queue
        notAllowedQueue.Enqueue(selected);

        // keep queue at configured buffer size
        while (notAllowedQueue.Count > Mathf.Max(0, recentRepeatBuffer))
        {
            var moved = notAllowedQueue.Dequeue();
            if (!allowedToSpawn.Contains(moved)) allowedToSpawn.Add(moved);
        }

        // DEBUG: verbose dump of lists and the selected for this pick
        LogSelectionState("SelectNextMicrogame");
        LogT($"[GM] SelectNextMicrogame -> selected = {selected?.name}");

        return selected;
    }

    private IEnumerator RunShopState()
    {
        uiManager?.ShowShopUI();
        float timer = 0f;
        shopExitSignalReceived = false;
        // The shop closes on SignalShopClosed or after shopDisplayTime, whichever comes first. A
        // zero or negative display time closes it without waiting even a frame.
        while (!shopExitSignalReceived && timer < shopDisplayTime)
        {
            timer += Time.deltaTime;
            yield return null;
        }
        uiManager?.HideShopUI();
    }

    public void SignalShopClosed() { shopExitSignalReceived = true; }

    // ---------------- Public getters ----------------
    public float GetChaosFactor() { return globalChaosFactor; }
    public int GetSuccessfulMicrogamesCount() { return successfulMicrogamesCount; }
    public int GetTotalMicrogameAttempts() { return totalMicrogameAttempts; }
    public MicrogameBase.DifficultyTier GetCurrentTier() { return currentTier; }
}
