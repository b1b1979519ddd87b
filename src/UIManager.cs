/*
 * Drives the game's HUD and overlay visuals from one scene component: it toggles the shop,
 * game-over and HUD panels, shows passion slots and a difficulty tier object, spawns a microgame
 * countdown as a bar or as text, and plays full-screen transitions and a blocking panel. Start
 * turns inspector references into runtime lists of hidden instances, so the HUD and animation
 * methods depend on it having run. Screen transitions share one active instance and a busy flag
 * that the transition Show methods set and only HideActiveTransitionAndClearFlag clears. Timed
 * hiding and destroying run as coroutines that add up scaled frame time.
 */
using System.Collections;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.Serialization;
using UnityEngine.UI;

/// <summary>
/// Serialized fields are set in the inspector. The non-serialized private fields are runtime state,
/// built in Start or created on demand by the timer, transition and block-screen methods.
/// </summary>
public class UIManager : MonoBehaviour
{
    /// <summary>
    /// Pool for ShowRandomTransitionAndGetDuration. Each call picks one entry uniformly at random,
    /// and an empty list means no visual at all, only the fallback duration.
    /// </summary>
    [Tooltip("Mid-game transitions")]
    [SerializeField] private List<TransitionEntry> transitionEntries = new List<TransitionEntry>();

    /// <summary>
    /// Start hides the shop and game-over panels and shows the HUD; ShowGameOverUI later reverses
    /// this. Any of the three may be left empty.
    /// </summary>
    [Header("Panels")]
    [SerializeField] private GameObject shopPanel;
    [SerializeField] private GameObject gameOverPanel;
    /// <summary>
    /// Also serves as parent for placeholder passion slots, the tier holder and tier transfer
    /// visuals when no more specific parent is set.
    /// </summary>
    [SerializeField] private GameObject gameHUDPanel;

    /// <summary>
    /// Mid-game, scene-start, end and secret transitions are all spawned under transitionParent. If
    /// it is unset, those methods spawn nothing but still return a duration and set the busy flag.
    /// It is also the first choice of parent for tier transfer visuals and the last for timers and
    /// the block screen.
    /// </summary>
    [Header("Transition Prefabs")]
    [SerializeField] private Transform transitionParent;
    /// <summary>
    /// Kept apart from transitionEntries so the first transition after load can differ.
    /// FormerlySerializedAs lets Unity load values saved under the name gameStartTransitionEntries.
    /// </summary>
    [Tooltip("Start-of-scene transitions (used once when a scene loads)")]
    [FormerlySerializedAs("gameStartTransitionEntries")]
    [SerializeField] private List<TransitionEntry> sceneStartTransitionEntries = new List<TransitionEntry>();
    /// <summary>
    /// A single fixed entry rather than a pool, played by ShowSecretTransitionAndGetDuration.
    /// </summary>
    [SerializeField] private TransitionEntry secretTransitionEntry;

    /// <summary>
    /// Pool for ShowRandomEndTransitionAndGetDuration, which RunEndTransitionThen also uses.
    /// </summary>
    [Header("End & Secret Transitions")]
    [SerializeField] private List<TransitionEntry> endTransitionEntries = new List<TransitionEntry>();

    /// <summary>
    /// Tier transfers ignore the transition busy flag. When a prefab is set, Start prepares a
    /// hidden instance. PlayTierTransfer1To2 and PlayTierTransfer2To3 then show it for the entry's
    /// duration and hide it rather than destroy it, so the same object is reused each time.
    /// </summary>
    [Header("Tier Transfer Transitions")]
    [Tooltip("Optional prefab/instance and duration for visual transition when upgrading Tier 1 -> 2")]
    [SerializeField] private TransitionEntry tier1To2Entry;
    [Tooltip("Optional prefab/instance and duration for visual transition when upgrading Tier 2 -> 3")]
    [SerializeField] private TransitionEntry tier2To3Entry;

    // runtime instances of the transit prefabs (so SetActive on the scene instance works)
    private GameObject activeTransitionInstance;
    /// <summary>
    /// Set once the scene-start pool has been tried, whether or not a prefab spawned. After that
    /// the scene-start method plays a mid-game transition instead. Only a new component instance
    /// starts with it false again.
    /// </summary>
    private bool sceneStartTransitionPlayed = false;
    /// <summary>
    /// Busy flag shared by the four transition Show methods; while it is true they spawn nothing
    /// and return the fallback duration. It stays true until HideActiveTransitionAndClearFlag runs,
    /// so each Show call must be paired with that call.
    /// </summary>
    private bool transitionIsActive = false;

    /// <summary>
    /// Receives the "Games Won: n" text from UpdateHUD.
    /// </summary>
    [Header("HUD Elements")]
    [SerializeField] private TextMeshProUGUI gameCountText;

    /// <summary>
    /// These icons serve two roles. Their transforms are the default positions for passion slots,
    /// and their sprites are swapped between full and empty on the sprite-only path. Their count,
    /// with a floor of three, sets the minimum number of slots Start builds.
    /// </summary>
    [Header("Legacy Passion Icons (fallback)")]
    [SerializeField] private List<Image> passionIcons = new List<Image>(3);
    /// <summary>
    /// UpdatePassionIcons touches an icon only when both sprites are set; the other methods check
    /// each sprite on its own.
    /// </summary>
    [SerializeField] private Sprite passionFullSprite;
    [SerializeField] private Sprite passionEmptySprite;

    /// <summary>
    /// tierSprites is indexed 0, 1, 2 for Flow, Grind, Crunch. This sprite swap is used only when
    /// no tier object was resolved.
    /// </summary>
    [Header("Tier UI (legacy sprite fallback)")]
    [SerializeField] private Image tierIcon;
    [SerializeField] private Sprite[] tierSprites = new Sprite[3];

    /// <summary>
    /// Parent for tier objects. When it is empty, the tierIcon transform is used, and failing that
    /// a new holder is created under the HUD.
    /// </summary>
    [Header("Tier Prefab Icons (Option A - optional)")]
    [Tooltip("Parent transform for the tier prefabs. If null, UIManager will attempt to use tierIcon.transform (legacy Image).")]
    [SerializeField] private Transform tierPrefabParent;

    /// <summary>
    /// Index order must match the tier enum value that UpdateTierIcon uses. Start pads the list
    /// with nulls up to three entries.
    /// </summary>
    [Tooltip("Assign 3 prefabs (or scene instances) to represent Flow/Grind/Crunch. If you assign scene children, they will be used; if you assign prefab assets, they will be instantiated under parent.")]
    [SerializeField] private List<GameObject> tierPrefabs = new List<GameObject>(3);
    /// <summary>
    /// After Start this has the same length and order as tierPrefabs. A null entry marks a tier
    /// with no object, so the indices stay aligned.
    /// </summary>
    private List<GameObject> tierRuntimeInstances = new List<GameObject>(3); // actual references kept at runtime

    // runtime instances of the tier transfer visuals
    private GameObject tier1To2Runtime;
    /// <summary>
    /// Filled by Start, or on the first PlayTierTransfer2To3 call, and then reused; it is only ever
    /// toggled active, never destroyed.
    /// </summary>
    private GameObject tier2To3Runtime;

    /// <summary>
    /// These effect objects are cloned under an icon's transform and destroyed after their
    /// duration. They are used only when a slot has no animation instance of its own.
    /// </summary>
    [Header("Passion Animations (legacy/fallback)")]
    [SerializeField] private GameObject PassionRefillAnimSprite;
    /// <summary>
    /// Global durations in seconds. A slot config value above zero overrides them, and the duration
    /// getters raise anything below 0.01 to 0.01.
    /// </summary>
    [SerializeField] private float PassionRefillAnimDuration = 0.6f;

    [SerializeField] private GameObject PassionConsumedAnimSprite;
    [SerializeField] private float PassionConsumedAnimDuration = 0.6f;

    /// <summary>
    /// One config per passion slot, matched to passionIcons by index. Start appends empty configs
    /// until there are at least max(3, icon count); longer lists are kept as they are.
    /// </summary>
    [Header("Passion Slots (Option A)")]
    [Tooltip("If slotTransform is null, UIManager will try to use the corresponding passionIcons[i].transform as the slot position.")]
    [SerializeField] private List<PassionSlotConfig> passionSlots = new List<PassionSlotConfig>(3);

    // runtime slot lookup
    private List<PassionSlotRuntime> passionSlotRuntimes = new List<PassionSlotRuntime>();

    /// <summary>
    /// Inspector description of one slot. Each of the four visuals may be a prefab asset, which is
    /// cloned under the slot, or a scene object, which is moved under the slot. Any of them may be
    /// left empty.
    /// </summary>
    [System.Serializable]
    public class PassionSlotConfig
    {
        public string name = "PassionSlot";
        public Transform slotTransform; // explicit slot transform (position)
        /// <summary>
        /// Shown for PassionState.Full. When it is empty, the slot sets the full sprite on the
        /// matching icon instead.
        /// </summary>
        public GameObject fullPrefabOrInstance;
        public GameObject consumedAnimPrefabOrInstance;
        public GameObject refillAnimPrefabOrInstance;
        /// <summary>
        /// Shown for PassionState.Depleted. When it is empty, the slot sets the empty sprite on the
        /// matching icon instead.
        /// </summary>
        public GameObject depletedPrefabOrInstance;
        [Tooltip("If >0, overrides the global PassionConsumedAnimDuration for this slot's consumed animation.")]
        public float consumedDuration = 0f;
        [Tooltip("If >0, overrides the global PassionRefillAnimDuration for this slot's refill animation.")]
        public float refillDuration = 0f;
    }

    /// <summary>
    /// Resolved form of one config, built by InitializePassionSlots. Its instance fields are the
    /// objects actually toggled, and all of them start inactive.
    /// </summary>
    private class PassionSlotRuntime
    {
        public Transform slotTransform;
        public GameObject fullInstance;
        public GameObject consumedAnimInstance;
        public GameObject refillAnimInstance;
        public GameObject depletedInstance;
        /// <summary>
        /// Kept so the duration getters can read this slot's overrides.
        /// </summary>
        public PassionSlotConfig config;
    }

    /// <summary>
    /// Full and Depleted are lasting displays. The two Anim states show an effect object that is
    /// later hidden or destroyed after a duration.
    /// </summary>
    public enum PassionState { Full = 0, ConsumedAnim = 1, RefillAnim = 2, Depleted = 3 }

    /// <summary>
    /// The mode StartTrackingTimer uses when no override is passed; the editor context-menu command
    /// also uses it.
    /// </summary>
    [Header("Timer")]
    [Tooltip("Choose which timer type to use by default.")]
    [SerializeField] private TimerDisplayMode timerDisplayMode = TimerDisplayMode.FancyBar;

    [Tooltip("Prefab for the Microgame Timer UI (fancy bar). Prefab must contain MicrogameTimerUI component.")]
    [SerializeField] private MicrogameTimerUI microgameTimerPrefab;

    [Tooltip("Prefab for the simple text timer. Prefab must contain SimpleTimerText component and a TMP text.")]
    [SerializeField] private SimpleTimerText simpleTimerPrefab;

    /// <summary>
    /// Lookup order is timerParent, then uiPanelParent, then transitionParent. If all three are
    /// empty, the timer is created at the scene root.
    /// </summary>
    [Tooltip("Optional parent to place timers under. If null, uiPanelParent will be used.")]
    [SerializeField] private Transform timerParent;

    // spawned instances (maintained depending on timer type)
    private MicrogameTimerUI activeBarTimer;
    /// <summary>
    /// At most one timer of each kind exists. Each is created on first need and reused until
    /// StopMicrogameTimer destroys it.
    /// </summary>
    private SimpleTimerText activeTextTimer;

    /// <summary>
    /// With None, StartTrackingTimer creates nothing and returns false.
    /// </summary>
    public enum TimerDisplayMode
    {
        None,
        FancyBar,
        SimpleText
    }

    /// <summary>
    /// Shared shape for every screen transition and tier transfer. Because it is a struct, an
    /// unassigned field holds a default entry with a null prefab, which each caller treats as
    /// nothing to spawn.
    /// </summary>
    [System.Serializable]
    public struct TransitionEntry
    {
        public GameObject prefab;
        /// <summary>
        /// Seconds. The Show methods return the larger of this and the caller's minimum. Tier
        /// transfers hide after it, with 0.01 as the floor.
        /// </summary>
        public float duration;

        [Tooltip("Optional list of SFX clips to play when this transition spawns. A random one will be chosen.")]
        public List<AudioClip> sfxList;
        [Tooltip("Delay (seconds) before playing the selected SFX clip after the transition prefab is spawned.")]
        public float sfxDelay;
        [Tooltip("If true, play the SFX as spatial at the transition prefab's position; otherwise play globally.")]
        public bool sfxSpatial;
    }

    /// <summary>
    /// Only one block screen exists at a time; ShowBlockScreen replaces any earlier one.
    /// </summary>
    [Header("Block Screen")]
    [Tooltip("A full-screen panel prefab that blocks input and optionally shows a loading UI")]
    [SerializeField] private GameObject blockScreenPanelPrefab;
    /// <summary>
    /// Preferred parent for the block screen and second choice for timers.
    /// </summary>
    [SerializeField] private Transform uiPanelParent;
    private GameObject activeBlockScreenInstance;

    /// <summary>
    /// When on, LogT prints messages stamped with Time.time to three decimals.
    /// </summary>
    [SerializeField] private bool debugTiming = false;

    void LogT(string s)
    {
        if (debugTiming) Debug.Log($"[UIManager {Time.time:F3}] {s}");
    }

    /// <summary>
    /// Unity calls this before this component's first frame update. Each initializer reads only
    /// inspector lists, so none depends on the results of the others.
    /// </summary>
    private void Start()
    {
        if (shopPanel != null) shopPanel.SetActive(false);
        if (gameOverPanel != null) gameOverPanel.SetActive(false);
        // The HUD is forced on at start even if it was saved inactive in the scene.
        if (gameHUDPanel != null) gameHUDPanel.SetActive(true);

        // Only a warning: slots are still built, using placeholder transforms where no icon
        // exists.
        if (passionIcons.Count < 1)
            Debug.LogWarning("UIManager: passionIcons list is empty. Assign Image references in the inspector.");

        // Build Passion slot runtime list
        InitializePassionSlots();

        // Initialize tier prefab instances if configured
        InitializeTierPrefabs();

        // initialize optional tier transfer prefab instances
        InitializeTierTransfers();
    }

    /// <summary>
    /// Builds one runtime entry per config. For each slot it resolves where the slot lives and
    /// turns each of its four visuals into a hidden object under that slot.
    /// </summary>
    void InitializePassionSlots()
    {
        passionSlotRuntimes.Clear();

        // expand passionSlots to match passionIcons length if passionSlots is smaller
        while (passionSlots.Count < Mathf.Max(3, passionIcons.Count))
            passionSlots.Add(new PassionSlotConfig());

        // Example: with two icons and an empty config list, the list is padded to three. Slots 0
        // and 1 sit on the icons, and slot 2 gets a placeholder transform.
        for (int i = 0; i < passionSlots.Count; i++)
        {
            var cfg = passionSlots[i];
            var pr = new PassionSlotRuntime();
            pr.config = cfg;

            // resolve slot transform
            Transform slotT = cfg.slotTransform;

            // helper local function to either instantiate prefab or use provided instance
            GameObject SetupInstance(GameObject prefabOrInstance)
            {
                if (prefabOrInstance == null) return null;
                // A valid scene means the object already lives in a loaded scene. Prefab assets
                // report an invalid scene and take the Instantiate branch.
                if (prefabOrInstance.scene.IsValid())
                {
                    // scene instance — use as-is, make sure it's parented under the slot
                    if (prefabOrInstance.transform.IsChildOf(slotT))
                    {
                        // Hidden so that nothing shows until SetPassionSlotState picks a visual.
                        prefabOrInstance.SetActive(false);
                        return prefabOrInstance;
                    }
                    else
                    {
                        // With worldPositionStays false, the object keeps its local position,
                        // rotation and scale and so sits relative to the slot. A scene object
                        // listed for several slots ends up under the last slot processed.
                        prefabOrInstance.transform.SetParent(slotT, false);
                        prefabOrInstance.SetActive(false);
                        return prefabOrInstance;
                    }
                }
                else
                {
                    // prefab asset — instantiate under slot
                    var inst = Instantiate(prefabOrInstance, slotT, false);
                    inst.SetActive(false);
                    return inst;
                }
            }

            // If slot transform wasn't assigned, use the corresponding passionIcons element if available.
            // Prefer the passionSlots[i].slotTransform, otherwise use passionIcons[i] if available, otherwise create a small placeholder under gameHUDPanel.
            if (slotT == null)
            {
                if (i < passionIcons.Count && passionIcons[i] != null)
                    slotT = passionIcons[i].transform;
            }

            // final fallback: create placeholder under gameHUDPanel
            if (slotT == null)
            {
                var holder = new GameObject($"PassionSlot_{i}_Placeholder");
                // Parented with local values, so the holder sits at the parent's origin. It is a
                // plain Transform, not a RectTransform.
                holder.transform.SetParent(gameHUDPanel != null ? gameHUDPanel.transform : this.transform, false);
                slotT = holder.transform;
                Debug.LogWarning($"[UIManager] Passion slot {i} had no slotTransform and no passionIcons fallback. Created placeholder transform.");
            }

            // slotT is read here after all fallbacks. SetupInstance captures the variable rather
            // than its value at declaration, so it parents under the final slot transform.
            pr.slotTransform = slotT;
            pr.fullInstance = SetupInstance(cfg.fullPrefabOrInstance);
            pr.consumedAnimInstance = SetupInstance(cfg.consumedAnimPrefabOrInstance);
            pr.refillAnimInstance = SetupInstance(cfg.refillAnimPrefabOrInstance);
            pr.depletedInstance = SetupInstance(cfg.depletedPrefabOrInstance);

            // Added even when every visual is null, so runtime indices always match config
            // indices.
            passionSlotRuntimes.Add(pr);
        }
    }

    /// <summary>
    /// Resolves the tier objects into tierRuntimeInstances: prefab assets are cloned, scene objects
    /// are reused, and all stay hidden until UpdateTierIcon enables one.
    /// </summary>
    void InitializeTierPrefabs()
    {
        tierRuntimeInstances.Clear();

        // if parent not provided, try use tierIcon.transform (legacy path)
        Transform parent = tierPrefabParent != null ? tierPrefabParent : (tierIcon != null ? tierIcon.transform : null);
        if (parent == null)
        {
            // create a default parent under HUD so instantiated prefabs are organized
            var holder = new GameObject("TierPrefabsHolder");
            holder.transform.SetParent(gameHUDPanel != null ? gameHUDPanel.transform : this.transform, false);
            parent = holder.transform;
        }

        // ensure list has 3 entries
        while (tierPrefabs.Count < 3)
            tierPrefabs.Add(null);

        // If the inspector list holds more than three entries, the extras are resolved too, and
        // tier values above 2 can select them.
        for (int i = 0; i < tierPrefabs.Count; i++)
        {
            var p = tierPrefabs[i];
            if (p == null)
            {
                // A null placeholder keeps index i aligned with tier value i.
                tierRuntimeInstances.Add(null);
                continue;
            }

            if (p.scene.IsValid())
            {
                // it's a scene instance (already parented maybe) — ensure parented correctly and reference
                if (!p.transform.IsChildOf(parent))
                    p.transform.SetParent(parent, false);

                // hide by default
                p.SetActive(false);
                tierRuntimeInstances.Add(p);
            }
            else
            {
                // prefab asset — instantiate into runtime list and hide
                var inst = Instantiate(p, parent, false);
                inst.SetActive(false);
                tierRuntimeInstances.Add(inst);
            }
        }
    }

    /// <summary>
    /// Prepares the optional transfer visuals ahead of time, so the first PlayTierTransfer call
    /// only has to enable them.
    /// </summary>
    void InitializeTierTransfers()
    {
        // Prepare parent to hold spawned tier-transfer visuals. Prefer an explicit transitionParent, then tierPrefabParent, then HUD, then this.
        Transform parent = transitionParent != null ? transitionParent : (tierPrefabParent != null ? tierPrefabParent : (gameHUDPanel != null ? gameHUDPanel.transform : this.transform));

        // A null prefab leaves tier1To2Runtime null, and PlayTierTransfer1To2 then returns at
        // once.
        if (tier1To2Entry.prefab != null)
        {
            if (tier1To2Entry.prefab.scene.IsValid())
            {
                // A scene object is used directly, so the entry and the runtime field refer to the
                // same object.
                tier1To2Runtime = tier1To2Entry.prefab;
                if (!tier1To2Runtime.transform.IsChildOf(parent)) tier1To2Runtime.transform.SetParent(parent, false);
                tier1To2Runtime.SetActive(false);
            }
            else
            {
                tier1To2Runtime = Instantiate(tier1To2Entry.prefab, parent, false);
                tier1To2Runtime.SetActive(false);
            }
        }

        if (tier2To3Entry.prefab != null)
        {
            if (tier2To3Entry.prefab.scene.IsValid())
            {
                tier2To3Runtime = tier2To3Entry.prefab;
                if (!tier2To3Runtime.transform.IsChildOf(parent)) tier2To3Runtime.transform.SetParent(parent, false);
                tier2To3Runtime.SetActive(false);
            }
            else
            {
                tier2To3Runtime = Instantiate(tier2To3Entry.prefab, parent, false);
                tier2To3Runtime.SetActive(false);
            }
        }
    }

    /// <summary>
    /// Returns null when all three parents are unset; Instantiate then places the timer at the
    /// scene root.
    /// </summary>
    private Transform GetTimerParentOrFallback()
    {
        if (timerParent != null) return timerParent;
        if (uiPanelParent != null) return uiPanelParent;
        return transitionParent; // as last resort
    }

    /// <summary>
    /// Creates the bar timer on first use and caches it. Later calls return the cached one even if
    /// the prefab field has since changed.
    /// </summary>
    private MicrogameTimerUI EnsureBarTimerInstance()
    {
        if (activeBarTimer != null) return activeBarTimer;
        if (microgameTimerPrefab == null)
        {
            Debug.LogWarning("[UIManager] microgameTimerPrefab is not assigned. Cannot create bar timer.");
            return null;
        }

        Transform parent = GetTimerParentOrFallback();
        // Cloning the component's GameObject copies its hierarchy; GetComponent then looks on the
        // clone's root.
        var go = Instantiate(microgameTimerPrefab.gameObject, parent, false);
        activeBarTimer = go.GetComponent<MicrogameTimerUI>();
        // Covers a clone whose root lacks the component. The clone is destroyed so no stray object
        // remains.
        if (activeBarTimer == null)
        {
            Debug.LogError("[UIManager] microgameTimerPrefab does not contain MicrogameTimerUI component.");
            Destroy(go);
            return null;
        }

        // capture width/position
        activeBarTimer.RefreshInitialWidth();
        LogT("Bar timer instantiated under " + (parent ? parent.name : "<root>"));
        return activeBarTimer;
    }

    /// <summary>
    /// Same create-once-and-cache pattern as the bar timer, without the width refresh.
    /// </summary>
    private SimpleTimerText EnsureTextTimerInstance()
    {
        if (activeTextTimer != null) return activeTextTimer;
        if (simpleTimerPrefab == null)
        {
            Debug.LogWarning("[UIManager] simpleTimerPrefab is not assigned. Cannot create text timer.");
            return null;
        }

        Transform parent = GetTimerParentOrFallback();
        var go = Instantiate(simpleTimerPrefab.gameObject, parent, false);
        activeTextTimer = go.GetComponent<SimpleTimerText>();
        if (activeTextTimer == null)
        {
            Debug.LogError("[UIManager] simpleTimerPrefab does not contain SimpleTimerText component.");
            Destroy(go);
            return null;
        }

        LogT("Text timer instantiated under " + (parent ? parent.name : "<root>"));
        return activeTextTimer;
    }

    /// <summary>
    /// Returns true when a timer is now tracking the microgame. overrideMode applies to this call
    /// only and leaves the stored default unchanged.
    /// </summary>
    public bool StartTrackingTimer(MicrogameBase microgame, TimerDisplayMode? overrideMode = null)
    {
        if (microgame == null)
        {
            Debug.LogWarning("[UIManager] StartTrackingTimer called with null microgame.");
            return false;
        }

        // Example: a null override with a FancyBar default gives FancyBar, while an override of
        // SimpleText wins over the default.
        var mode = overrideMode ?? timerDisplayMode;
        switch (mode)
        {
            case TimerDisplayMode.FancyBar:
                {
                    var bar = EnsureBarTimerInstance();
                    // With no bar available, the text timer is tried so that a countdown still
                    // shows.
                    if (bar == null)
                    {
                        Debug.LogWarning("[UIManager] Failed to create bar timer instance. Falling back to SimpleText if available.");
                        var txt = EnsureTextTimerInstance();
                        if (txt != null) { txt.StartTracking(microgame); return true; }
                        return false;
                    }
                    bar.StartTracking(microgame);
                    return true;
                }

            case TimerDisplayMode.SimpleText:
                {
                    var txt = EnsureTextTimerInstance();
                    if (txt == null)
                    {
                        Debug.LogWarning("[UIManager] Failed to create text timer instance. Falling back to FancyBar if available.");
                        var bar = EnsureBarTimerInstance();
                        if (bar != null) { bar.StartTracking(microgame); return true; }
                        return false;
                    }
                    txt.StartTracking(microgame);
                    return true;
                }

            // Any existing timer instance is left as it is.
            case TimerDisplayMode.None:
            default:
                // nothing to do
                LogT("StartTrackingTimer: mode is None, not creating timer.");
                return false;
        }
    }

    /// <summary>
    /// Stops every timer instance that exists, whichever mode started it. With destroy false, the
    /// instances are kept for reuse by the next StartTrackingTimer; with true, they are destroyed
    /// and recreated on next use.
    /// </summary>
    public void StopMicrogameTimer(bool destroy = false)
    {
        if (activeBarTimer != null)
        {
            activeBarTimer.StopTimer();
            // The field is cleared right away, so the next StartTrackingTimer makes a new instance
            // even though Destroy only takes effect at the end of the frame.
            if (destroy) { Destroy(activeBarTimer.gameObject); activeBarTimer = null; }
        }

        if (activeTextTimer != null)
        {
            activeTextTimer.StopTimer();
            if (destroy) { Destroy(activeTextTimer.gameObject); activeTextTimer = null; }
        }
    }

    // convenience: create timers now (editor testing)
    [ContextMenu("Create Timer Now (editor)")]
    private void CreateTimerNow_ContextMenu()
    {
        // Uses only the stored mode and only creates the instance; no microgame is tracked. It
        // runs from the component's inspector context menu.
        if (timerDisplayMode == TimerDisplayMode.FancyBar)
        {
            if (EnsureBarTimerInstance() != null) Debug.Log("[UIManager] CreateTimerNow: bar timer instance created.");
            else Debug.LogWarning("[UIManager] CreateTimerNow: bar timer failed.");
        }
        else if (timerDisplayMode == TimerDisplayMode.SimpleText)
        {
            if (EnsureTextTimerInstance() != null) Debug.Log("[UIManager] CreateTimerNow: text timer instance created.");
            else Debug.LogWarning("[UIManager] CreateTimerNow: text timer failed.");
        }
        else
        {
            Debug.Log("[UIManager] CreateTimerNow: mode is None.");
        }
    }

    // ======================
    // HUD update (Passion + Score + Difficulty)
    // ======================
    public void UpdateHUD(int currentPassion, int successfulGamesCount, int totalAttempts, MicrogameBase.DifficultyTier tier)
    {
        // Sets lasting states only. Animations come from AnimatePassionChange, which callers
        // invoke separately.
        UpdatePassionIcons(currentPassion);
        if (gameCountText != null)
            gameCountText.text = "Games Won: " + successfulGamesCount;
        UpdateTierIcon(tier);
    }

    /// <summary>
    /// Maps a passion count to slot states: slots below the count are Full and the rest Depleted.
    /// Example: with three slots, currentPassion 2 gives Full, Full, Depleted. A negative count
    /// shows every slot depleted, and a count above the slot total shows every slot full.
    /// </summary>
    void UpdatePassionIcons(int currentPassion)
    {
        // If runtime slots exist, use them. Otherwise fall back to old Image sprites logic.
        if (passionSlotRuntimes != null && passionSlotRuntimes.Count > 0)
        {
            for (int i = 0; i < passionSlotRuntimes.Count; i++)
            {
                var pr = passionSlotRuntimes[i];
                if (pr == null) continue;

                // Instant mode animates nothing new. SetPassionSlotState first hides every
                // sub-object of the slot, which also cuts off any animation still showing there.
                if (i < currentPassion)
                {
                    // full slot (use instant so HUD updates promptly; animations are handled elsewhere)
                    SetPassionSlotState(i, PassionState.Full, true);
                }
                else
                {
                    // empty slot
                    SetPassionSlotState(i, PassionState.Depleted, true);
                }
            }
            // Returning here skips the Image loop whenever runtime slots exist.
            return;
        }

        // Fallback: old Image-based logic
        int safePassion = Mathf.Clamp(currentPassion, 0, passionIcons.Count);
        // safePassion limits the count to the number of icons; for example, 5 with three icons
        // fills all three.
        for (int i = 0; i < passionIcons.Count; i++)
        {
            // If either sprite is missing, no icon changes at all; null icons are skipped one by
            // one.
            if (passionIcons[i] == null || passionFullSprite == null || passionEmptySprite == null)
                continue;
            // reassign element (explicit assignment avoids ambiguity)
            passionIcons[i].sprite = (i < safePassion) ? passionFullSprite : passionEmptySprite;
        }
    }

    /// <summary>
    /// Tier objects are chosen by the enum's integer value, clamped, so an out-of-range tier shows
    /// the last or first object. The legacy sprite path, taken when no tier object is assigned,
    /// maps Flow, Grind and Crunch explicitly and uses index 0 for any other value.
    /// </summary>
    void UpdateTierIcon(MicrogameBase.DifficultyTier tier)
    {
        // If runtime tier prefab instances exist, enable/disable them rather than swapping sprites
        if (tierRuntimeInstances != null && tierRuntimeInstances.Count >= 3 && tierRuntimeInstances.Exists(t => t != null))
        {
            // disable all
            for (int i = 0; i < tierRuntimeInstances.Count; i++)
            {
                // Everything is hidden first, so exactly one object, or none, shows afterwards.
                if (tierRuntimeInstances[i] != null)
                    tierRuntimeInstances[i].SetActive(false);
            }

            // enable the one corresponding to enum
            int idx = System.Math.Clamp((int)tier, 0, tierRuntimeInstances.Count - 1);
            // Because of the clamp, any tier value maps to some index. A null at that index leaves
            // every tier object hidden.
            if (tierRuntimeInstances[idx] != null)
                tierRuntimeInstances[idx].SetActive(true);

            return;
        }

        // Fallback: swap sprite on the tierIcon image (old behavior)
        if (tierIcon == null || tierSprites == null) return;

        int index = 0;
        switch (tier)
        {
            case MicrogameBase.DifficultyTier.Flow: index = 0; break;
            case MicrogameBase.DifficultyTier.Grind: index = 1; break;
            case MicrogameBase.DifficultyTier.Crunch: index = 2; break;
        }

        // The bounds check covers an inspector array shorter than three; a null sprite keeps the
        // current one.
        if (index >= 0 && index < tierSprites.Length && tierSprites[index] != null)
            tierIcon.sprite = tierSprites[index];
    }

    // Call this whenever passion changes, passing the OLD value
    public void AnimatePassionChange(int oldPassion, int newPassion)
    {
        // clamp inputs to the number of passion slots or icons, whichever is larger
        oldPassion = Mathf.Clamp(oldPassion, 0, Mathf.Max(passionIcons.Count, passionSlotRuntimes.Count));
        // Example: with three slots, old 1 and new 5 become 1 and 3, so refills animate at slots 1
        // and 2.
        newPassion = Mathf.Clamp(newPassion, 0, Mathf.Max(passionIcons.Count, passionSlotRuntimes.Count));

        // Values that are equal after clamping, such as 0 and -2, do nothing.
        if (oldPassion == newPassion) return;

        // Refill: indices between old and new (when newPassion > oldPassion)
        if (newPassion > oldPassion)
        {
            // only animate newly filled ones
            for (int i = oldPassion; i < newPassion; i++)
            {
                if (i < 0) continue;

                // if we have runtime slots, show refill anim under that slot
                if (i < passionSlotRuntimes.Count || (i >= 0 && i < passionIcons.Count))
                {
                    // On the slot path, the lasting Full state is set first and the refill effect
                    // is shown on top. The order matters because SetPassionSlotState hides every
                    // sub-object, including the refill one.
                    if (i < passionSlotRuntimes.Count)
                    {
                        // show full sprite and play refill animation under the slot (use configured refill duration)
                        SetPassionSlotState(i, PassionState.Full, true);
                        var slot = passionSlotRuntimes[i];
                        float dur = GetRefillDurationForSlot(i);
                        // The slot's own refill object is reused and only hidden after the
                        // duration. Without one, a clone of the shared refill effect is placed on
                        // the matching icon and destroyed after the same duration.
                        if (slot.refillAnimInstance != null)
                        {
                            slot.refillAnimInstance.SetActive(true);
                            StartCoroutine(DisableAfter(slot.refillAnimInstance, dur));
                        }
                        else if (i < passionIcons.Count && passionIcons[i] != null && PassionRefillAnimSprite != null)
                        {
                            var inst = Instantiate(PassionRefillAnimSprite, passionIcons[i].transform, false);
                            // Making it the last sibling draws the effect above the icon's other
                            // UI children.
                            inst.transform.SetAsLastSibling();
                            StartCoroutine(DestroyAfter(inst, dur));
                        }
                    }
                    else
                    {
                        // fallback old path
                        if (i < 0 || i >= passionIcons.Count || passionIcons[i] == null) continue;
                        if (passionFullSprite != null) passionIcons[i].sprite = passionFullSprite;
                        if (PassionRefillAnimSprite != null)
                        {
                            float dur = GetRefillDurationForSlot(i);
                            var fx = Instantiate(PassionRefillAnimSprite, passionIcons[i].transform, false);
                            fx.transform.SetAsLastSibling();
                            StartCoroutine(DestroyAfter(fx, dur));
                        }
                    }
                }
            }

            // Returning here leaves the consumed loop below to the decreasing case only. That loop
            // walks down from the highest slot that was full: old 3 and new 1 consume slot 2, then
            // slot 1, and leave slot 0 full.
            return;
        }

        // Consumed: indices from oldPassion-1 down to newPassion (when newPassion < oldPassion)
        for (int i = oldPassion - 1; i >= newPassion; i--)
        {
            if (i < 0) continue;

            if (i < passionSlotRuntimes.Count || (i >= 0 && i < passionIcons.Count))
            {
                // Depleted is set before the consumed effect is enabled, because setting a state
                // hides every sub-object of the slot.
                if (i < passionSlotRuntimes.Count)
                {
                    // show the depleted state and play the consumed animation on top
                    SetPassionSlotState(i, PassionState.Depleted, true);
                    var slot = passionSlotRuntimes[i];
                    // Uses the slot's consumed duration if it is above zero, otherwise the global
                    // one; for example, a config value of 0 with a global of 0.6 gives 0.6.
                    float dur = GetConsumedDurationForSlot(i);
                    if (slot.consumedAnimInstance != null)
                    {
                        slot.consumedAnimInstance.SetActive(true);
                        StartCoroutine(DisableAfter(slot.consumedAnimInstance, dur));
                    }
                    else if (i >= 0 && i < passionIcons.Count && passionIcons[i] != null && PassionConsumedAnimSprite != null)
                    {
                        var inst = Instantiate(PassionConsumedAnimSprite, passionIcons[i].transform, false);
                        inst.transform.SetAsLastSibling();
                        StartCoroutine(DestroyAfter(inst, dur));
                    }
                }
                else
                {
                    // fallback old path
                    if (i < 0 || i >= passionIcons.Count || passionIcons[i] == null) continue;
                    if (passionEmptySprite != null) passionIcons[i].sprite = passionEmptySprite;
                    if (PassionConsumedAnimSprite != null)
                    {
                        float dur = GetConsumedDurationForSlot(i);
                        var fx = Instantiate(PassionConsumedAnimSprite, passionIcons[i].transform, false);
                        fx.transform.SetAsLastSibling();
                        StartCoroutine(DestroyAfter(fx, dur));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Destroys obj after about time seconds of scaled game time, never less than 0.01 s.
    /// Time.deltaTime is summed per frame, so the wait never ends while timeScale is 0; at 60 fps a
    /// 0.6 s wait takes about 36 frames.
    /// </summary>
    private IEnumerator DestroyAfter(GameObject obj, float time)
    {
        if (obj == null) yield break;

        float acc = 0f;
        // Example: a time of 0 becomes 0.01, so the object lasts about one frame.
        float target = Mathf.Max(0.01f, time);

        // accumulate Time.deltaTime manually
        while (acc < target)
        {
            // Added before yielding, so the first frame's delta already counts toward the wait.
            acc += Time.deltaTime;
            yield return null;
        }

        // Checked again because the object may have been destroyed during the wait, for instance
        // along with its parent.
        if (obj != null)
            Destroy(obj);
    }

    /// <summary>
    /// Same timing as DestroyAfter, but it only deactivates, so reused objects such as slot
    /// animations and tier transfers can be shown again.
    /// </summary>
    private IEnumerator DisableAfter(GameObject obj, float time)
    {
        if (obj == null) yield break;

        float acc = 0f;
        float target = Mathf.Max(0.01f, time);

        while (acc < target)
        {
            acc += Time.deltaTime;
            yield return null;
        }

        if (obj != null)
            obj.SetActive(false);
    }

    // Return configured consumed duration for a slot or fallback to global.
    private float GetConsumedDurationForSlot(int slotIndex)
    {
        // An index with no runtime entry, such as one past the slot list, uses the global value.
        if (slotIndex >= 0 && slotIndex < passionSlotRuntimes.Count)
        {
            float dur = passionSlotRuntimes[slotIndex].config.consumedDuration;
            if (dur > 0f) return dur;
        }
        // The 0.01 floor matches the coroutine floor, so a zero or negative global still gives a
        // positive wait.
        return Mathf.Max(0.01f, PassionConsumedAnimDuration);
    }

    // Return configured refill duration for a slot or fallback to global.
    private float GetRefillDurationForSlot(int slotIndex)
    {
        if (slotIndex >= 0 && slotIndex < passionSlotRuntimes.Count)
        {
            float dur = passionSlotRuntimes[slotIndex].config.refillDuration;
            if (dur > 0f) return dur;
        }
        return Mathf.Max(0.01f, PassionRefillAnimDuration);
    }

    /// <summary>
    /// Set a passion slot to an explicit state. Optional instant=true will not play the animation.
    /// This is the primary API going forward.
    /// </summary>
    public void SetPassionSlotState(int slotIndex, PassionState state, bool instant = false)
    {
        // Negative indices are ignored; an index past both lists falls through and does nothing.
        if (slotIndex < 0) return;

        // If we have runtime slots, operate on them
        if (slotIndex < passionSlotRuntimes.Count)
        {
            var pr = passionSlotRuntimes[slotIndex];
            if (pr == null) return;

            // Hide all sub-instances first
            if (pr.fullInstance != null) pr.fullInstance.SetActive(false);
            if (pr.consumedAnimInstance != null) pr.consumedAnimInstance.SetActive(false);
            if (pr.refillAnimInstance != null) pr.refillAnimInstance.SetActive(false);
            if (pr.depletedInstance != null) pr.depletedInstance.SetActive(false);

            // Exactly one sub-object is visible after the switch. With instant true, an animation
            // object is still shown, but no timer starts to hide it, so it stays visible until the
            // next state change on this slot.
            switch (state)
            {
                case PassionState.Full:
                    // Without a full object, the slot falls back to the sprite on the icon at the
                    // same index, if one exists.
                    if (pr.fullInstance != null) pr.fullInstance.SetActive(true);
                    else if (slotIndex < passionIcons.Count && passionFullSprite != null) passionIcons[slotIndex].sprite = passionFullSprite;
                    break;

                case PassionState.ConsumedAnim:
                    if (pr.consumedAnimInstance != null)
                    {
                        pr.consumedAnimInstance.SetActive(true);
                        if (!instant) StartCoroutine(DisableAfter(pr.consumedAnimInstance, GetConsumedDurationForSlot(slotIndex)));
                    }
                    else if (slotIndex < passionIcons.Count && PassionConsumedAnimSprite != null)
                    {
                        // This fallback clone is destroyed after the duration whatever instant is,
                        // and it is not moved to the last sibling.
                        var fx = Instantiate(PassionConsumedAnimSprite, passionIcons[slotIndex].transform, false);
                        StartCoroutine(DestroyAfter(fx, GetConsumedDurationForSlot(slotIndex)));
                    }
                    break;

                case PassionState.RefillAnim:
                    if (pr.refillAnimInstance != null)
                    {
                        pr.refillAnimInstance.SetActive(true);
                        if (!instant) StartCoroutine(DisableAfter(pr.refillAnimInstance, GetRefillDurationForSlot(slotIndex)));
                    }
                    else if (slotIndex < passionIcons.Count && PassionRefillAnimSprite != null)
                    {
                        var fx = Instantiate(PassionRefillAnimSprite, passionIcons[slotIndex].transform, false);
                        StartCoroutine(DestroyAfter(fx, GetRefillDurationForSlot(slotIndex)));
                    }
                    break;

                case PassionState.Depleted:
                    if (pr.depletedInstance != null) pr.depletedInstance.SetActive(true);
                    else if (slotIndex < passionIcons.Count && passionEmptySprite != null) passionIcons[slotIndex].sprite = passionEmptySprite;
                    break;
            }

            // Returning here means the Image path below is reached only for indices past the
            // runtime slot list.
            return;
        }

        // Fallback to old Image-based behavior when no runtime slot exists
        if (slotIndex >= 0 && slotIndex < passionIcons.Count)
        {
            var img = passionIcons[slotIndex];
            if (img == null) return;
            // On the sprite-only path, Full and Depleted swap sprites, while the Anim states clone
            // a shared effect object and leave the sprite unchanged.
            switch (state)
            {
                case PassionState.Full:
                    if (passionFullSprite != null) img.sprite = passionFullSprite;
                    break;
                case PassionState.Depleted:
                    if (passionEmptySprite != null) img.sprite = passionEmptySprite;
                    break;
                // This path passes the raw global durations, and DestroyAfter still applies its
                // 0.01 s floor.
                case PassionState.RefillAnim:
                    if (PassionRefillAnimSprite != null)
                    {
                        var fx = Instantiate(PassionRefillAnimSprite, img.transform, false);
                        fx.transform.SetAsLastSibling();
                        StartCoroutine(DestroyAfter(fx, PassionRefillAnimDuration));
                    }
                    break;
                case PassionState.ConsumedAnim:
                    if (PassionConsumedAnimSprite != null)
                    {
                        var fx = Instantiate(PassionConsumedAnimSprite, img.transform, false);
                        fx.transform.SetAsLastSibling();
                        StartCoroutine(DestroyAfter(fx, PassionConsumedAnimDuration));
                    }
                    break;
            }
        }
    }

    // ======================
    // Transition selection helpers (uses per-entry durations)
    // ======================

    /// <summary>
    /// Chooses a random mid-game transition from the `transitionEntries` pool and returns its duration.
    /// </summary>
    public float ShowRandomTransitionAndGetDuration(float minFallbackDuration = 0.25f)
    {
        // When busy, nothing spawns and the current transition is left alone; the caller just
        // waits the fallback duration.
        if (transitionIsActive)
        {
            LogT("ShowRandomTransition requested but transitionIsActive=true, skipping.");
            return minFallbackDuration;
        }

        // Ensure any previous instance is destroyed
        if (activeTransitionInstance != null)
        {
            // Destroy takes effect at the end of the frame, so the old object may still be visible
            // this frame next to the new one.
            Destroy(activeTransitionInstance);
            activeTransitionInstance = null;
        }

        // If there are no transitions configured, fall back to a short duration and still mark the transition active
        if (transitionEntries == null || transitionEntries.Count == 0 || transitionParent == null)
        {
            // The flag is still set, so the caller's later HideActiveTransitionAndClearFlag pairs
            // up the same way as when a prefab spawns.
            transitionIsActive = true;
            LogT("No transition entries or parent, marking transitionIsActive and returning fallback.");
            return minFallbackDuration;
        }

        // Choose a random transition from the mid-game pool
        int index = UnityEngine.Random.Range(0, transitionEntries.Count);
        // Random.Range with int bounds excludes the upper bound, so with four entries the index is
        // 0 to 3.
        var entryToPlay = transitionEntries[index];
        if (entryToPlay.prefab == null)
        {
            // An entry with no prefab still contributes its duration; for example, a duration of
            // 1.5 with a minimum of 0.25 returns 1.5.
            transitionIsActive = true; return Mathf.Max(minFallbackDuration, entryToPlay.duration);
        }

        activeTransitionInstance = Instantiate(entryToPlay.prefab, transitionParent, false);
        // Activated explicitly in case the prefab asset was saved inactive.
        activeTransitionInstance.SetActive(true);

        // Play optional SFX via AudioManager
        if (entryToPlay.sfxList != null && entryToPlay.sfxList.Count > 0)
        {
            // The spawned object's world position is passed so that a spatial sound can play where
            // the transition appeared.
            var pos = activeTransitionInstance != null ? activeTransitionInstance.transform.position : Vector3.zero;
            // ?. skips the sound when no AudioManager instance is set.
            AudioManager.Instance?.PlayTransitionSFX(entryToPlay.sfxList, entryToPlay.sfxDelay, entryToPlay.sfxSpatial, pos);
        }

        transitionIsActive = true;
        LogT("Transition started, duration = " + entryToPlay.duration);
        // Example: a duration of 0.1 with a minimum of 0.25 returns 0.25.
        return Mathf.Max(minFallbackDuration, entryToPlay.duration);
    }

    /// <summary>
    /// Plays a transition from the scene-start pool once per UIManager instance; later calls use the regular mid-game transition.
    /// </summary>
    public float ShowRandomSceneStartTransitionAndGetDuration(float minFallbackDuration = 0.25f)
    {
        // After the first call, this returns exactly what ShowRandomTransitionAndGetDuration
        // returns.
        if (sceneStartTransitionPlayed) return ShowRandomTransitionAndGetDuration(minFallbackDuration);
        if (transitionIsActive)
        {
            LogT("SceneStartTransition requested but transitionIsActive=true, skipping and marking as played.");
            // Marked played even though nothing spawned, so a busy scene start uses up the
            // one-time pool.
            sceneStartTransitionPlayed = true;
            return minFallbackDuration;
        }

        // Ensure any previous instance is destroyed
        if (activeTransitionInstance != null)
        {
            Destroy(activeTransitionInstance);
            activeTransitionInstance = null;
        }

        // If no dedicated scene-start transitions are configured, treat as played and fallback
        if (sceneStartTransitionEntries == null || sceneStartTransitionEntries.Count == 0 || transitionParent == null)
        {
            sceneStartTransitionPlayed = true;
            transitionIsActive = true;
            return minFallbackDuration;
        }

        // Choose one from the dedicated scene-start pool
        int pickIndex = UnityEngine.Random.Range(0, sceneStartTransitionEntries.Count);
        var entry = sceneStartTransitionEntries[pickIndex];
        if (entry.prefab == null)
        {
            sceneStartTransitionPlayed = true;
            transitionIsActive = true;
            return Mathf.Max(minFallbackDuration, entry.duration);
        }

        activeTransitionInstance = Instantiate(entry.prefab, transitionParent, false);
        activeTransitionInstance.SetActive(true);

        // Play optional SFX via AudioManager
        if (entry.sfxList != null && entry.sfxList.Count > 0)
        {
            var pos = activeTransitionInstance != null ? activeTransitionInstance.transform.position : Vector3.zero;
            AudioManager.Instance?.PlayTransitionSFX(entry.sfxList, entry.sfxDelay, entry.sfxSpatial, pos);
        }

        sceneStartTransitionPlayed = true;
        transitionIsActive = true;
        LogT("SceneStart transition started, duration = " + entry.duration);
        return Mathf.Max(minFallbackDuration, entry.duration);
    }

    // Backwards-compatible alias
    public float ShowRandomGameStartTransitionAndGetDuration(float minFallbackDuration = 0.25f)
    {
        // Delegates unchanged and shares the once-only state.
        return ShowRandomSceneStartTransitionAndGetDuration(minFallbackDuration);
    }

    /// <summary>
    /// Play a random "end" transition from endTransitionEntries and return its duration.
    /// This is intended to be used when the player runs out of health/passion at game end.
    /// </summary>
    public float ShowRandomEndTransitionAndGetDuration(float minFallbackDuration = 0.25f)
    {
        if (transitionIsActive)
        {
            LogT("ShowRandomEnd transition requested but transitionIsActive=true, returning fallback.");
            return minFallbackDuration;
        }

        // If there are no end transitions configured or no parent, fall back to a short duration and still mark the transition active
        if (endTransitionEntries == null || endTransitionEntries.Count == 0 || transitionParent == null)
        {
            transitionIsActive = true;
            return minFallbackDuration;
        }

        // Picked uniformly from endTransitionEntries, like the mid-game pool.
        int index = UnityEngine.Random.Range(0, endTransitionEntries.Count);
        var entry = endTransitionEntries[index];
        if (entry.prefab == null)
        {
            transitionIsActive = true;
            return Mathf.Max(minFallbackDuration, entry.duration);
        }

        // Ensure any previous instance is destroyed
        if (activeTransitionInstance != null)
        {
            Destroy(activeTransitionInstance);
            activeTransitionInstance = null;
        }

        activeTransitionInstance = Instantiate(entry.prefab, transitionParent, false);
        activeTransitionInstance.SetActive(true);

        // Play optional SFX via AudioManager
        if (entry.sfxList != null && entry.sfxList.Count > 0)
        {
            var pos = activeTransitionInstance != null ? activeTransitionInstance.transform.position : Vector3.zero;
            AudioManager.Instance?.PlayTransitionSFX(entry.sfxList, entry.sfxDelay, entry.sfxSpatial, pos);
        }

        transitionIsActive = true;
        LogT("End transition started, duration = " + entry.duration);
        return Mathf.Max(minFallbackDuration, entry.duration);
    }

    /// <summary>
    /// Plays the one secret entry, with the same busy-flag rules and minimum-duration return as the
    /// pooled methods.
    /// </summary>
    public float ShowSecretTransitionAndGetDuration(float minFallbackDuration = 0.25f)
    {
        if (transitionIsActive)
        {
            LogT("Secret transition requested but transitionIsActive, returning fallback.");
            return minFallbackDuration;
        }

        // With no prefab or no parent, nothing spawns, the flag is set, and only the fallback
        // duration is returned; the entry's own duration is not used.
        if (secretTransitionEntry.prefab == null || transitionParent == null)
        {
            transitionIsActive = true;
            return minFallbackDuration;
        }

        // Ensure any previous instance is destroyed
        if (activeTransitionInstance != null)
        {
            Destroy(activeTransitionInstance);
            activeTransitionInstance = null;
        }

        activeTransitionInstance = Instantiate(secretTransitionEntry.prefab, transitionParent, false);
        activeTransitionInstance.SetActive(true);

        // Play optional SFX via AudioManager
        if (secretTransitionEntry.sfxList != null && secretTransitionEntry.sfxList.Count > 0)
        {
            var pos = activeTransitionInstance != null ? activeTransitionInstance.transform.position : Vector3.zero;
            AudioManager.Instance?.PlayTransitionSFX(secretTransitionEntry.sfxList, secretTransitionEntry.sfxDelay, secretTransitionEntry.sfxSpatial, pos);
        }

        LogT("Secret transition started, duration = " + secretTransitionEntry.duration);
        transitionIsActive = true;
        return Mathf.Max(minFallbackDuration, secretTransitionEntry.duration);
    }

    // Hide active transition and clear flag
    public void HideActiveTransitionAndClearFlag()
    {
        if (activeTransitionInstance != null)
        {
            Destroy(activeTransitionInstance);
            activeTransitionInstance = null;
        }
        // Cleared even when nothing was spawned, which also ends the fallback-only transitions.
        transitionIsActive = false;
        LogT("Transition hidden.");
    }

    // ======================
    // Tier transfer public API
    // ======================
    /// <summary>
    /// Call to play the optional Tier 1 -> 2 transfer visual.
    /// </summary>
    public void PlayTierTransfer1To2()
    {
        PlayTierTransferInternal(tier1To2Entry, ref tier1To2Runtime);
    }

    /// <summary>
    /// Call to play the optional Tier 2 -> 3 transfer visual.
    /// </summary>
    public void PlayTierTransfer2To3()
    {
        PlayTierTransferInternal(tier2To3Entry, ref tier2To3Runtime);
    }

    /// <summary>
    /// The entry is passed by value and the runtime field by reference, so an instance created here
    /// is stored back into tier1To2Runtime or tier2To3Runtime and reused on later calls.
    /// </summary>
    private void PlayTierTransferInternal(TransitionEntry entry, ref GameObject runtimeInstance)
    {
        // With no prefab it returns before looking at any stored instance.
        if (entry.prefab == null) return;

        // If runtime instance null, instantiate under transitionParent or fallback to tierRuntime parent
        if (runtimeInstance == null)
        {
            // Same parent order as InitializeTierTransfers.
            Transform parent = transitionParent != null ? transitionParent : (tierPrefabParent != null ? tierPrefabParent : (gameHUDPanel != null ? gameHUDPanel.transform : this.transform));
            // Scene object or prefab asset is decided the same way as in Start.
            if (entry.prefab.scene.IsValid())
            {
                runtimeInstance = entry.prefab;
                if (!runtimeInstance.transform.IsChildOf(parent)) runtimeInstance.transform.SetParent(parent, false);
                runtimeInstance.SetActive(false);
            }
            else
            {
                runtimeInstance = Instantiate(entry.prefab, parent, false);
                runtimeInstance.SetActive(false);
            }
        }

        if (runtimeInstance != null)
        {
            // Shown without touching the transition busy flag, so a tier transfer can overlap a
            // screen transition.
            runtimeInstance.SetActive(true);

            // Play optional SFX via AudioManager
            if (entry.sfxList != null && entry.sfxList.Count > 0)
            {
                var pos = runtimeInstance != null ? runtimeInstance.transform.position : Vector3.zero;
                AudioManager.Instance?.PlayTransitionSFX(entry.sfxList, entry.sfxDelay, entry.sfxSpatial, pos);
            }

            // Hidden, not destroyed, after the entry's duration, with a 0.01 s floor.
            StartCoroutine(DisableAfter(runtimeInstance, Mathf.Max(0.01f, entry.duration)));
        }
    }

    // ======================
    // Block screen
    // ======================
    public GameObject ShowBlockScreen()
    {
        // Returns null when no prefab is set, and callers have to handle that.
        if (blockScreenPanelPrefab == null) return null;

        // Destroy existing instance if present
        if (activeBlockScreenInstance != null)
        {
            // The old instance is destroyed at the end of the frame and the field is overwritten
            // below, so only the new one is tracked.
            Destroy(activeBlockScreenInstance);
        }

        // Prefer instantiating under uiPanelParent if available, else under transitionParent, otherwise root
        Transform parent = uiPanelParent != null ? uiPanelParent : transitionParent;

        if (parent != null)
        {
            activeBlockScreenInstance = Instantiate(blockScreenPanelPrefab, parent, false);
        }
        else
        {
            // With no parent, the panel is created at the scene root.
            activeBlockScreenInstance = Instantiate(blockScreenPanelPrefab);
        }

        return activeBlockScreenInstance;
    }

    /// <summary>
    /// Does nothing when no panel is shown.
    /// </summary>
    public void HideBlockScreen()
    {
        if (activeBlockScreenInstance != null)
        {
            Destroy(activeBlockScreenInstance);
            activeBlockScreenInstance = null;
        }
    }

    /// <summary>
    /// Show block panel after optional delay and keep it for duration, then call onComplete.
    /// </summary>
    public IEnumerator ShowBlockScreenThen(float delayBeforeShow, float showDuration, System.Action onComplete)
    {
        // Both waits count scaled time, so with timeScale 0 neither finishes and onComplete never
        // runs. The panel is not hidden here, so the caller or onComplete must call
        // HideBlockScreen.
        float acc = 0f;
        while (acc < delayBeforeShow)
        {
            acc += Time.deltaTime; // respect Time.timeScale
            yield return null;
        }

        // The return value is ignored; with no prefab the wait still runs and onComplete still
        // fires.
        ShowBlockScreen();

        float acc2 = 0f;
        while (acc2 < showDuration)
        {
            acc2 += Time.deltaTime;
            yield return null;
        }

        onComplete?.Invoke();
    }

    // End transition helper (start spawn and wait)
    public IEnumerator RunEndTransitionThen(float minFallbackTime, System.Action onTransitionComplete)
    {
        // Use the endTransitionEntries pool for random end transitions
        float duration = ShowRandomEndTransitionAndGetDuration(minFallbackTime);
        float acc = 0f;
        // Example: a minimum of 0.25 with an end entry of 2 s waits 2 s. If another transition was
        // already active, no end transition spawns, but after the fallback wait the call below
        // still hides that other transition.
        while (acc < Mathf.Max(minFallbackTime, duration))
        {
            acc += Time.deltaTime;
            yield return null;
        }

        // The busy flag is cleared before the callback runs, so onTransitionComplete can start
        // another transition.
        HideActiveTransitionAndClearFlag();
        onTransitionComplete?.Invoke();
    }

    /// <summary>
    /// Toggles only the shop; the HUD stays as it is.
    /// </summary>
    public void ShowShopUI() => shopPanel?.SetActive(true);
    public void HideShopUI() => shopPanel?.SetActive(false);

    /// <summary>
    /// Switches to the game-over screen by hiding the HUD and shop. Timers, transitions and the
    /// block screen are not touched.
    /// </summary>
    public void ShowGameOverUI(int totalGamesPlayed)
    {
        if (gameHUDPanel != null) gameHUDPanel.SetActive(false);
        if (shopPanel != null) shopPanel.SetActive(false);
        if (gameOverPanel != null) gameOverPanel.SetActive(true);
    }
}
