using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Microgame_KeyTuning
/// - Scrolling notes on two lanes (top/bottom). Notes move toward the fail zone of their lane.
/// - Press matching key when a non-empty note is in an accept zone to consume it.
/// - Tune (Tone) score is kept in a ToneScore integer (editable). Start/end/slot
///   visuals are driven from that number. Win if ToneScore >= winThreshold at end.
/// - Empty notes show in scene (Empty prefab) and are NOT consumed; pressing a key
///   while an Empty note is in an accept zone does nothing.
/// - Spawn either synchronised or alternating lanes. Prefab instances are pooled.
/// - All important values are inspector-editable.
/// </summary>
public class Microgame_KeyTuning : MicrogameBase
{
    #region Inspector Fields - Spawns & Lanes

    [Header("Spawn & lanes")]
    [Tooltip("Spawn point transform for top lane (positioned at spawn X, Y).")]
    [SerializeField] private Transform spawnPointTop;
    [Tooltip("Spawn point transform for bottom lane (positioned at spawn X, Y).")]
    [SerializeField] private Transform spawnPointBottom;

    [Tooltip("BoxCollider2D (trigger) for accept zone on top lane.")]
    [SerializeField] private BoxCollider2D acceptZoneTop;
    [Tooltip("BoxCollider2D (trigger) for fail zone on top lane (placed left of accept zone).")]
    [SerializeField] private BoxCollider2D failZoneTop;

    [Tooltip("BoxCollider2D (trigger) for accept zone on bottom lane.")]
    [SerializeField] private BoxCollider2D acceptZoneBottom;
    [Tooltip("BoxCollider2D (trigger) for fail zone on bottom lane (placed left of accept zone).")]
    [SerializeField] private BoxCollider2D failZoneBottom;

    [Tooltip("Empty key prefab.")]
    [SerializeField] private GameObject emptyPrefab;

    [Tooltip("When true keys may spawn on either lane (used in Crunch). When false: WASD->Top, Arrows->Bottom.")]
    [SerializeField] private bool allowKeysOnEitherLane = false;

    #endregion

    #region Inspector Fields - Prefabs & Pooling

    [Header("Prefabs")]
    [Tooltip("W,A,S,D prefabs in order: [0]=W, [1]=A, [2]=S, [3]=D")]
    [SerializeField] private GameObject[] wasdPrefabs = new GameObject[4];
    [Tooltip("Arrow prefabs in order: [0]=Up, [1]=Right, [2]=Down, [3]=Left")]
    [SerializeField] private GameObject[] arrowPrefabs = new GameObject[4];

    [Header("Pooling")]
    [Tooltip("Pool size per prefab (initial).")]
    [SerializeField] private int poolSizePerPrefab = 6;

    #endregion

    #region Inspector Fields - Spawn logic & pacing

    [Header("Spawn behavior")]
    [Tooltip("When true, both lanes spawn together each spawn interval; when false only one random lane spawns.")]
    [SerializeField] private bool synchronisedSpawn = true;

    [Header("Empty chances per tier (0..1)")]
    [SerializeField] private float emptyChanceFlow = 0.70f;
    [SerializeField] private float emptyChanceGrind = 0.50f;
    [SerializeField] private float emptyChanceCrunch = 0.40f;

    [Header("Spawn interval per tier (seconds)")]
    [SerializeField] private float spawnIntervalFlow = 0.8f;
    [SerializeField] private float spawnIntervalGrind = 0.6f;
    [SerializeField] private float spawnIntervalCrunch = 0.45f;

    [Header("Movement (either timeToTraverse or speed)")]
    [Tooltip("If true, note travel is derived from timeToTraverse (seconds). If false, use noteSpeed (units/sec).")]
    [SerializeField] private bool useTimeToTraverse = true;
    [SerializeField] private float timeToTraverseFlow = 2.8f;
    [SerializeField] private float timeToTraverseGrind = 2.0f;
    [SerializeField] private float timeToTraverseCrunch = 1.4f;
    [SerializeField] private float noteSpeedFlow = 3.5f;
    [SerializeField] private float noteSpeedGrind = 5.0f;
    [SerializeField] private float noteSpeedCrunch = 7.0f;

    [Header("Spawn spacing / safety")]
    [Tooltip("If true, skip a spawn on a lane if the last spawned note on that lane is closer than minSpawnDistance.")]
    [SerializeField] private bool enforceMinDistanceBetweenSpawnedNotes = true;
    /// <summary>
    /// Measured in world units between where the lane's newest note is now and its spawn point.
    /// </summary>
    [SerializeField] private float minSpawnDistance = 1.2f;
    [Tooltip("Safety lifetime for notes (seconds) - fallback destroy to avoid leaks.")]
    [SerializeField] private float noteLifetime = 8f;

    #endregion

    #region Inspector Fields - Scoring & Tune slots

    [Header("Score & TuneScore slots (scene objects)")]
    [Tooltip("Starting ToneScore (editable).")]
    [SerializeField] private int startingToneScore = 3;
    [Tooltip("Maximum ToneScore.")]
    [SerializeField] private int maxToneScore = 5;
    [Tooltip("Win threshold (ToneScore required at end).")]
    [SerializeField] private int winToneThreshold = 4;
    /// <summary>
    /// Fail-zone misses always apply this penalty; wrong presses apply it only when
    /// penalizeWrongKeyPress is on.
    /// </summary>
    [Tooltip("Penalty on miss or wrong press (if enabled).")]
    [SerializeField] private int missPenalty = 1;

    // Assign 5 (or maxToneScore) slot GameObjects in inspector.
    // The active score (0..maxToneScore) will be enforced at runtime to show the first N slots as Tuned and the rest as Detuned.
    [Tooltip("TuneScore slot scene objects, size should be == maxToneScore. Each slot should have child GameObjects named by tunedChildName and detunedChildName.")]
    [SerializeField] private List<GameObject> tuneScoreSlots = new List<GameObject>();

    [Tooltip("Name of the child (inside each slot) that represents Tuned state (activated).")]
    [SerializeField] private string tunedChildName = "Tuned";
    [Tooltip("Name of the child that represents Detuned state (activated).")]
    [SerializeField] private string detunedChildName = "Detuned";

    #endregion

    #region Inspector Fields - Feedback & Audio

    [Header("Audio / PAFX (optional)")]
    [SerializeField] private AudioClip hitSound;
    [SerializeField] private AudioClip missSound;
    [SerializeField] private GameObject hitPAFXPrefab;
    [SerializeField] private GameObject missPAFXPrefab;
    [SerializeField] private float hitPAFXDuration = 0.6f;
    [SerializeField] private float missPAFXDuration = 0.6f;

    #endregion

    #region Inspector Fields - Debugging & Tuning

    [SerializeField] private bool showDebugLogs = false;
    [Header("Debug / tuning helpers")]
    [SerializeField] private bool drawGizmos = true;

    #endregion

    #region Inspector Fields - Wrong-key handling (penalization)

    [Header("Wrong-key options & penalties")]
    [Tooltip("If true, pressing the wrong key while any non-empty note is in the accept zone will subtract missPenalty.")]
    [SerializeField] private bool penalizeWrongKeyPress = false;

    #endregion

    #region Runtime State

    private float spawnTimer = 0f;
    /// <summary>
    /// These defaults are overwritten per tier in OnStart.
    /// </summary>
    private float currentSpawnInterval = 0.8f;
    /// <summary>
    /// Kept so that ChooseKeyKindForLane can read the tier's empty chance during play.
    /// </summary>
    private MicrogameBase.DifficultyTier runtimeTier;

    // Active notes in play
    private class ActiveNote
    {
        public GameObject instance;
        public KeyKind kind;
        public Lane lane;
        public float spawnTime;
        public bool isEmpty;
        public bool consumed;
        public bool inAcceptZone;
        public Vector3 velocity; // current velocity vector (world space)
    }

    /// <summary>
    /// The numeric values group the WASD keys as 0 to 3 and the arrows as 4 to 7. Empty is a
    /// separate marker, and no key press maps to it.
    /// </summary>
    private enum KeyKind
    {
        W = 0,
        A = 1,
        S = 2,
        D = 3,
        Up = 4,
        Right = 5,
        Down = 6,
        Left = 7,
        Empty = 8
    }

    private enum Lane
    {
        Top = 0,
        Bottom = 1
    }

    private List<ActiveNote> activeNotes = new List<ActiveNote>();

    // Pools
    private Dictionary<GameObject, Queue<GameObject>> pool = new Dictionary<GameObject, Queue<GameObject>>();

    // Tune score (editable) - ToneScore
    private int toneScore = 0;

    // runtime computed zone bounds
    private Bounds acceptTopBounds, failTopBounds, acceptBottomBounds, failBottomBounds;

    // runtime computed movement values (based on difficulty)
    private float currentNoteSpeed = 3.5f;
    private float currentTimeToTraverse = 2.8f;

    // mapping KeyKind -> KeyCode
    private Dictionary<KeyKind, KeyCode> keyKindToKeyCode = new Dictionary<KeyKind, KeyCode>();

    #endregion

    #region Lifecycle

    // Called by MicrogameBase when the microgame starts
    protected override void OnStart(MicrogameBase.DifficultyTier tier)
    {
        runtimeTier = tier;

        // Compute spawn interval & movement settings by tier
        currentSpawnInterval = GetByTier(spawnIntervalFlow, spawnIntervalGrind, spawnIntervalCrunch, tier);
        currentTimeToTraverse = GetByTier(timeToTraverseFlow, timeToTraverseGrind, timeToTraverseCrunch, tier);
        currentNoteSpeed = GetByTier(noteSpeedFlow, noteSpeedGrind, noteSpeedCrunch, tier);

        // Compute zone bounds
        if (acceptZoneTop != null) acceptTopBounds = acceptZoneTop.bounds;
        if (failZoneTop != null) failTopBounds = failZoneTop.bounds;
        if (acceptZoneBottom != null) acceptBottomBounds = acceptZoneBottom.bounds;
        if (failZoneBottom != null) failBottomBounds = failZoneBottom.bounds;

        // Prepare pools
        pool.Clear();
        PreparePoolForPrefab(emptyPrefab);
        // A prefab listed twice gets poolSizePerPrefab instances per listing in the same queue.
        foreach (var p in wasdPrefabs) PreparePoolForPrefab(p);
        foreach (var p in arrowPrefabs) PreparePoolForPrefab(p);

        // Build mapping for key codes
        SetupKeyKindToKeyCode();

        // Initialize score slots
        toneScore = Mathf.Clamp(startingToneScore, 0, maxToneScore);
        UpdateTuneScoreSlots();

        // Reset timers
        spawnTimer = 0f;

        // Clear active notes (in case)
        foreach (var a in activeNotes)
        {
            if (a.instance != null) Destroy(a.instance);
        }
        activeNotes.Clear();
    }

    // Called every frame while microgame runs
    protected override void OnUpdate()
    {
        // Keeps spawning, movement and input frozen whenever the base class marks the game
        // inactive.
        if (!isGameActive) return;

        // Timer-based end: if time ran out -> evaluate win/loss
        if (GetTimeRemaining() <= 0f)
        {
            // evaluate by ToneScore threshold
            bool win = (toneScore >= winToneThreshold);
            if (win) ReportWin();
            else ReportLoss();
            // Returning here skips spawning and input on the frame the result is reported.
            return;
        }

        // spawn logic
        spawnTimer += Time.deltaTime;
        if (spawnTimer >= currentSpawnInterval)
        {
            // Resetting to zero rather than subtracting the interval drops any time past it.
            spawnTimer = 0f;
            DoSpawnEvent();
        }

        // Update active notes movement
        float dt = Time.deltaTime;
        // Iterates backwards because SafeDestroyNoteAtIndex removes entries at i, and a forward
        // loop would then skip the element shifted into that slot.
        for (int i = activeNotes.Count - 1; i >= 0; i--)
        {
            var note = activeNotes[i];
            // The instance may have been destroyed from outside; Unity's overloaded null check
            // catches that, and the stale record is dropped without touching the pool.
            if (note.instance == null)
            {
                activeNotes.RemoveAt(i);
                continue;
            }

            // Move by velocity
            note.instance.transform.position += note.velocity * dt;

            // Safety lifetime fallback destroy (no leaks)
            if (Time.time - note.spawnTime > noteLifetime)
            {
                SafeDestroyNoteAtIndex(i, destroyedViaFail: false);
                continue;
            }

            // Track whether note is currently inside accept zone
            Vector3 pos = note.instance.transform.position;
            var acceptBounds = (note.lane == Lane.Top) ? acceptTopBounds : acceptBottomBounds;
            var failBounds = (note.lane == Lane.Top) ? failTopBounds : failBottomBounds;

            bool wasInAccept = note.inAcceptZone;
            // Bounds.Contains tests all three axes, so the note's z must fall within the cached
            // bounds' z range or it never counts as inside the zone.
            bool nowInAccept = acceptBounds.Contains(pos);

            // If we just entered the accept zone, mark it.
            if (!wasInAccept && nowInAccept)
            {
                note.inAcceptZone = true;
            }

            // If we just exited the accept zone (moved past it), clear flag
            if (wasInAccept && !nowInAccept)
            {
                note.inAcceptZone = false;
            }

            // If note has entered the FAIL zone => missed
            if (!note.consumed)
            {
                bool crossedFail = failBounds.Contains(pos);
                if (crossedFail)
                {
                    // Missed: if non-empty => apply penalty and play miss PAFX
                    if (!note.isEmpty)
                    {
                        ApplyMissPenalty();
                    }
                    SafeDestroyNoteAtIndex(i, destroyedViaFail: true);
                    continue;
                }
            }
        }

        // Handle key input
        ProcessInput();
    }

    // Called when microgame ends
    protected override void OnEnd()
    {
        // Cleanup pooled objects: destroy all to avoid stray objects in other microgames
        foreach (var kv in pool)
        {
            var q = kv.Value;
            while (q.Count > 0)
            {
                var go = q.Dequeue();
                if (go != null) Destroy(go);
            }
        }
        pool.Clear();

        // Destroy any active notes
        foreach (var a in activeNotes)
        {
            if (a.instance != null) Destroy(a.instance);
        }
        activeNotes.Clear();
    }

    #endregion

    #region Spawning & Spawn logic

    // Decide what to spawn this spawn event
    private void DoSpawnEvent()
    {
        if (synchronisedSpawn)
        {
            // For the synchronized spawn, choose a key for each lane according to rules:
            // - Pick lane key and lane independently, but avoid "both non-empty identical"
            KeyKind topKind = ChooseKeyKindForLane(Lane.Top);
            KeyKind botKind = ChooseKeyKindForLane(Lane.Bottom);

            // If both non-empty and identical, re-roll bottom's key a few times (local retries)
            if (!IsEmpty(topKind) && !IsEmpty(botKind) && KeyKindsEqual(topKind, botKind))
            {
                // Allows at most 8 re-rolls. Each one may also come up Empty, which ends the loop.
                int safety = 8;
                while (!IsEmpty(botKind) && KeyKindsEqual(botKind, topKind) && safety-- > 0)
                {
                    botKind = ChooseKeyKindForLane(Lane.Bottom);
                }
                // If we still failed to avoid identical (rare), set botKind to Empty to avoid impossible pair
                if (!IsEmpty(botKind) && KeyKindsEqual(botKind, topKind))
                    botKind = KeyKind.Empty;
            }

            // Before spawning, optionally enforce min distance per-lane. If a lane is "too close", skip it this time.
            bool spawnTop = true;
            bool spawnBottom = true;
            if (enforceMinDistanceBetweenSpawnedNotes)
            {
                if (IsNoteTooCloseToSpawn(Lane.Top)) spawnTop = false;
                if (IsNoteTooCloseToSpawn(Lane.Bottom)) spawnBottom = false;
            }

            if (spawnTop) SpawnNoteOnLane(topKind, Lane.Top);
            if (spawnBottom) SpawnNoteOnLane(botKind, Lane.Bottom);
        }
        else
        {
            // Either lane randomly chosen, with possible empty variance
            Lane chosenLane = (UnityEngine.Random.value < 0.5f) ? Lane.Top : Lane.Bottom;

            // Avoid spawning when target lane too close
            if (enforceMinDistanceBetweenSpawnedNotes && IsNoteTooCloseToSpawn(chosenLane))
            {
                // try the other lane before skipping
                chosenLane = (chosenLane == Lane.Top) ? Lane.Bottom : Lane.Top;
                if (enforceMinDistanceBetweenSpawnedNotes && IsNoteTooCloseToSpawn(chosenLane))
                {
                    if (showDebugLogs) Debug.Log("[KeyTuning] Skipping spawn because both lanes too close.");
                    return;
                }
            }

            KeyKind chosenKind = ChooseKeyKindForLane(chosenLane);
            SpawnNoteOnLane(chosenKind, chosenLane);
        }
    }

    // Helper: check if the lane's newest note is still within min distance of its spawn point
    private bool IsNoteTooCloseToSpawn(Lane lane)
    {
        // Measured from where the lane's newest note is now; none on the lane reads as infinity.
        ActiveNote newest = activeNotes.LastOrDefault(n => n.lane == lane && n.instance != null);
        Vector3 lastPos = newest != null ? newest.instance.transform.position : Vector3.positiveInfinity;
        Transform spawnPt = (lane == Lane.Top) ? spawnPointTop : spawnPointBottom;
        // A missing spawn point never blocks spawning here; SpawnNoteOnLane then skips that lane.
        if (spawnPt == null) return false;
        // positiveInfinity marks a lane with no note on it, so a spawn there is never blocked.
        if (lastPos == Vector3.positiveInfinity) return false;
        return Vector3.Distance(lastPos, spawnPt.position) < minSpawnDistance;
    }

    // Decide key kind for a single lane (respects allowKeysOnEitherLane)
    private KeyKind ChooseKeyKindForLane(Lane lane)
    {
        // First check empty chance
        float emptyChance = GetByTier(emptyChanceFlow, emptyChanceGrind, emptyChanceCrunch, runtimeTier);
        if (UnityEngine.Random.value < emptyChance)
        {
            return KeyKind.Empty;
        }

        // Determine allowed keys
        List<KeyKind> candidates = new List<KeyKind>();
        if (allowKeysOnEitherLane)
        {
            candidates.AddRange(new[] { KeyKind.W, KeyKind.A, KeyKind.S, KeyKind.D, KeyKind.Up, KeyKind.Right, KeyKind.Down, KeyKind.Left });
        }
        else
        {
            if (lane == Lane.Top) candidates.AddRange(new[] { KeyKind.W, KeyKind.A, KeyKind.S, KeyKind.D });
            else candidates.AddRange(new[] { KeyKind.Up, KeyKind.Right, KeyKind.Down, KeyKind.Left });
        }

        // The integer Random.Range excludes its upper bound, so idx always indexes into
        // candidates.
        int idx = UnityEngine.Random.Range(0, candidates.Count);
        return candidates[idx];
    }

    // Create a note instance for a key kind on a lane (uses Empty prefab for empties)
    private void SpawnNoteOnLane(KeyKind kind, Lane lane)
    {
        Transform spawnPoint = (lane == Lane.Top) ? spawnPointTop : spawnPointBottom;
        if (spawnPoint == null)
        {
            if (showDebugLogs) Debug.LogWarning("[KeyTuning] Spawn point missing for lane: " + lane);
            return;
        }

        // Get prefab
        GameObject prefab = PrefabForKeyKind(kind, lane);
        if (prefab == null)
        {
            if (showDebugLogs) Debug.LogWarning($"[KeyTuning] Prefab for kind {kind} is null - skipping spawn.");
            return;
        }

        // Instantiate/pooled
        GameObject instance = GetPooled(prefab);
        instance.transform.position = spawnPoint.position;
        instance.transform.rotation = spawnPoint.rotation;
        instance.SetActive(true);

        // compute movement toward fail zone center so that notes travel across
        Vector3 target = (lane == Lane.Top) ? failZoneTop.bounds.center : failZoneBottom.bounds.center;
        float speed = currentNoteSpeed; // default fallback

        // compute based on timeToTraverse if enabled
        if (useTimeToTraverse)
        {
            float distance = Vector3.Distance(spawnPoint.position, target);
            // The 0.001 floor keeps the division finite when timeToTraverse is zero or negative.
            float t = Mathf.Max(0.001f, currentTimeToTraverse);
            // Speed is set so every note takes the same time to reach the fail-zone centre. For
            // example, a distance of 5.6 units over 2.8 s gives 2 units/s.
            speed = distance / t; // units per second so note reaches target in timeToTraverse seconds
        }

        // The direction is normalised so the vector's magnitude equals speed. The target is the
        // fail zone's live bounds, so both fail zones must be assigned.
        Vector3 velocity = (target - spawnPoint.position).normalized * speed;

        // Prepare active note record
        ActiveNote note = new ActiveNote
        {
            instance = instance,
            kind = kind,
            lane = lane,
            spawnTime = Time.time,
            isEmpty = (kind == KeyKind.Empty),
            consumed = false,
            inAcceptZone = false,
            velocity = velocity
        };

        // List order follows spawn order, but HandleKeyPress ranks notes by spawnTime rather than
        // by position in this list.
        activeNotes.Add(note);
    }

    #endregion

    #region Pooling helpers

    /// <summary>
    /// A null prefab is ignored, so an unassigned slot gets no queue.
    /// </summary>
    private void PreparePoolForPrefab(GameObject prefab)
    {
        if (prefab == null) return;
        if (!pool.ContainsKey(prefab)) pool[prefab] = new Queue<GameObject>();
        var q = pool[prefab];
        for (int i = 0; i < poolSizePerPrefab; i++)
        {
            var go = Instantiate(prefab, transform);
            go.SetActive(false);
            q.Enqueue(go);
        }
    }

    // Returns a pooled instance or instantiates new if none available.
    private GameObject GetPooled(GameObject prefab)
    {
        if (prefab == null) return null;

        if (!pool.ContainsKey(prefab) || pool[prefab].Count == 0)
        {
            // instantiate new (and optionally add to pool at return)
            var go = Instantiate(prefab, transform);
            go.SetActive(false);
            // ensure pool has a queue for future returns
            if (!pool.ContainsKey(prefab)) pool[prefab] = new Queue<GameObject>();
            return go;
        }

        return pool[prefab].Dequeue();
    }

    private void ReturnToPool(GameObject prefab, GameObject instance)
    {
        if (instance == null) return;
        instance.SetActive(false);
        if (!pool.ContainsKey(prefab)) pool[prefab] = new Queue<GameObject>();
        pool[prefab].Enqueue(instance);
    }

    private void SafeDestroyNoteAtIndex(int index, bool destroyedViaFail)
    {
        // Out-of-range indexes are ignored rather than thrown.
        if (index < 0 || index >= activeNotes.Count) return;
        var note = activeNotes[index];
        if (note.instance != null)
        {
            // If destroyed via fail - if non-empty then it's a miss and play miss PAFX
            if (destroyedViaFail)
            {
                // If note non-empty then a missed chance -> penalty applied outside (we call ApplyMissPenalty there)
                if (!note.isEmpty)
                {
                    PlayAudioAndPAFX(missSound, missPAFXPrefab, missPAFXDuration);
                }
                // regardless: counts as fail when non-empty. Empty notes just disappear.
            }

            // return to pool if prefab available
            GameObject prefabToReturn = PrefabForKeyKind(note.kind, note.lane);
            if (prefabToReturn != null && pool.ContainsKey(prefabToReturn))
            {
                ReturnToPool(prefabToReturn, note.instance);
            }
            else
            {
                Destroy(note.instance);
            }
        }

        // The record is removed even when its instance was already gone.
        activeNotes.RemoveAt(index);
    }

    #endregion

    #region Input handling / mapping

    // Build key mapping (WASD/Arrows)
    private void SetupKeyKindToKeyCode()
    {
        keyKindToKeyCode.Clear();
        keyKindToKeyCode[KeyKind.W] = KeyCode.W;
        keyKindToKeyCode[KeyKind.A] = KeyCode.A;
        keyKindToKeyCode[KeyKind.S] = KeyCode.S;
        keyKindToKeyCode[KeyKind.D] = KeyCode.D;
        keyKindToKeyCode[KeyKind.Up] = KeyCode.UpArrow;
        keyKindToKeyCode[KeyKind.Right] = KeyCode.RightArrow;
        keyKindToKeyCode[KeyKind.Down] = KeyCode.DownArrow;
        keyKindToKeyCode[KeyKind.Left] = KeyCode.LeftArrow;
    }

    // Handle per-frame input checks; keyboard style tested via Input System
    private void ProcessInput()
    {
        var kb = Keyboard.current;
        if (kb == null) return;

        // Explicit checks (safe, typed)
        if (kb.wKey != null && kb.wKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.W); }
        if (kb.aKey != null && kb.aKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.A); }
        if (kb.sKey != null && kb.sKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.S); }
        if (kb.dKey != null && kb.dKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.D); }
        if (kb.upArrowKey != null && kb.upArrowKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.Up); }
        if (kb.rightArrowKey != null && kb.rightArrowKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.Right); }
        if (kb.downArrowKey != null && kb.downArrowKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.Down); }
        if (kb.leftArrowKey != null && kb.leftArrowKey.wasPressedThisFrame) { HandleKeyPress(KeyKind.Left); }
    }

    // Called when a key is pressed (mapped to a KeyKind)
    // It:
    //  - finds the *front-most* (oldest spawned) non-empty note that is currently in an accept zone AND whose KeyKind matches pressed kind.
    //  - consumes it (consumed = true), removes it right away and applies ApplyHitReward().
    //  - If no matching note currently in accept zone AND penalizeWrongKeyPress == true AND there are notes in accept zone -> apply ApplyMissPenalty().
    //    (If penalizeWrongKeyPress == false then wrong keys do nothing.)
    private void HandleKeyPress(KeyKind pressed)
    {
        // search for oldest unconsumed non-empty note that is in accept zone and same kind
        ActiveNote matched = null;
        // Among matching notes in the accept zones of both lanes, the oldest by spawnTime wins.
        float bestSpawnTime = float.MaxValue;
        for (int i = 0; i < activeNotes.Count; i++)
        {
            var n = activeNotes[i];
            if (n.consumed) continue;
            if (n.isEmpty) continue; // ignore empty for hits
            if (!n.inAcceptZone) continue;
            if (n.kind != pressed) continue;
            // choose the oldest (smallest spawnTime) to be consistent
            if (n.spawnTime < bestSpawnTime)
            {
                bestSpawnTime = n.spawnTime;
                matched = n;
            }
        }

        if (matched != null)
        {
            // The note is flagged consumed before removal so nothing else treats it as live.
            matched.consumed = true;
            // Award a tune on a successful hit
            ApplyHitReward();
            PlayAudioAndPAFX(hitSound, hitPAFXPrefab, hitPAFXDuration);
            // The index is looked up again because the search loop did not keep it.
            int idx = activeNotes.IndexOf(matched);
            if (idx >= 0)
            {
                SafeDestroyNoteAtIndex(idx, destroyedViaFail: false); // remove immediately for snappy feedback
            }
            return;
        }

        // No matching note in accept zone -> determine penalty case
        if (penalizeWrongKeyPress)
        {
            // Any non-empty note in either lane's accept zone makes a wrong key count. This
            // includes a note on the other lane.
            bool anyNonEmptyInAccept = false;
            foreach (var n in activeNotes)
            {
                if (!n.isEmpty && n.inAcceptZone)
                {
                    anyNonEmptyInAccept = true;
                    break;
                }
            }

            // With no non-empty note in any accept zone, a stray press costs nothing even when
            // penalties are enabled.
            if (anyNonEmptyInAccept)
            {
                ApplyMissPenalty();
                PlayAudioAndPAFX(missSound, missPAFXPrefab, missPAFXDuration);
            }
        }
        // else: ignore (do nothing)
    }

    #endregion

    #region Tune / Score logic & slots updates

    // Apply miss penalty clipped at 0
    private void ApplyMissPenalty()
    {
        // The score floors at 0. For example, a score of 1 with missPenalty 3 becomes 0.
        toneScore -= missPenalty;
        if (toneScore < 0) toneScore = 0;
        UpdateTuneScoreSlots();
    }

    // Apply hit reward clipped at max
    private void ApplyHitReward()
    {
        // Each hit adds exactly 1 and is capped at maxToneScore.
        toneScore += 1;
        if (toneScore > maxToneScore) toneScore = maxToneScore;
        UpdateTuneScoreSlots();
    }

    // Updates the visual slots (Tuned / Detuned) based on editable ToneScore.
    // It will display the first `toneScore` slots as Tuned and the rest as Detuned.
    private void UpdateTuneScoreSlots()
    {
        // Clamping again covers values edited in the inspector at runtime.
        toneScore = Mathf.Clamp(toneScore, 0, maxToneScore);

        // Slots listed beyond maxToneScore are never touched, and with fewer slots only those
        // present are updated.
        int slotsAvailable = Mathf.Min(tuneScoreSlots.Count, maxToneScore);

        for (int i = 0; i < slotsAvailable; i++)
        {
            GameObject slotGO = tuneScoreSlots[i];
            if (slotGO == null) continue;

            // Transform.Find matches direct children by name, so the child names must match the
            // inspector strings exactly.
            Transform tunedChild = slotGO.transform.Find(tunedChildName);
            Transform detunedChild = slotGO.transform.Find(detunedChildName);

            // Slots fill from index 0. For example, a score of 3 shows slots 0 to 2 as Tuned and 3
            // to 4 as Detuned.
            bool shouldBeTuned = (i < toneScore);

            // Set active explicitly (avoid assumptions about ordering)
            if (tunedChild != null)
            {
                tunedChild.gameObject.SetActive(shouldBeTuned);
            }
            if (detunedChild != null)
            {
                detunedChild.gameObject.SetActive(!shouldBeTuned);
            }
        }
    }

    #endregion

    #region Utility helpers

    private static bool KeyKindsEqual(KeyKind a, KeyKind b)
    {
        return a == b;
    }

    private bool IsEmpty(KeyKind k)
    {
        return (k == KeyKind.Empty);
    }

    // Map key kind to prefab from inspector arrays
    private GameObject PrefabForKeyKind(KeyKind kind, Lane lane)
    {
        switch (kind)
        {
            // These indices must follow the order stated in the wasdPrefabs tooltip. A short array
            // yields null and that spawn is skipped.
            case KeyKind.W: return (wasdPrefabs.Length > 0) ? wasdPrefabs[0] : null;
            case KeyKind.A: return (wasdPrefabs.Length > 1) ? wasdPrefabs[1] : null;
            case KeyKind.S: return (wasdPrefabs.Length > 2) ? wasdPrefabs[2] : null;
            case KeyKind.D: return (wasdPrefabs.Length > 3) ? wasdPrefabs[3] : null;
            // The arrow order is Up, Right, Down, Left, as in the arrowPrefabs tooltip.
            case KeyKind.Up: return (arrowPrefabs.Length > 0) ? arrowPrefabs[0] : null;
            case KeyKind.Right: return (arrowPrefabs.Length > 1) ? arrowPrefabs[1] : null;
            case KeyKind.Down: return (arrowPrefabs.Length > 2) ? arrowPrefabs[2] : null;
            case KeyKind.Left: return (arrowPrefabs.Length > 3) ? arrowPrefabs[3] : null;
            case KeyKind.Empty: return emptyPrefab;
            default: return null;
        }
    }

    // Returns value for a given difficulty tier
    private float GetByTier(float flow, float grind, float crunch, MicrogameBase.DifficultyTier t)
    {
        switch (t)
        {
            case MicrogameBase.DifficultyTier.Flow: return flow;
            case MicrogameBase.DifficultyTier.Grind: return grind;
            case MicrogameBase.DifficultyTier.Crunch: return crunch;
            // Any unknown tier falls back to the Flow value.
            default: return flow;
        }
    }

    // Play PAFX prefab and sound; auto-destroy after duration when using instantiated prefab copies
    private void PlayAudioAndPAFX(AudioClip clip, GameObject pafx, float duration)
    {
        // Play audio at camera or at microgame position (keep simple: camera)
        if (clip != null)
        {
            // PlayClipAtPoint creates a temporary source at the camera, or at the origin when
            // there is no main camera.
            AudioSource.PlayClipAtPoint(clip, Camera.main != null ? Camera.main.transform.position : Vector3.zero);
        }

        if (pafx != null)
        {
            // instantiate a copy so we can destroy after duration (avoid relying on prefab's own destroy behaviours)
            GameObject inst = Instantiate(pafx, transform);
            // With a duration of zero or less, the copy stays under this object until it is
            // destroyed some other way.
            if (duration > 0f) Destroy(inst, duration);
        }
    }

    #endregion

    #region Editor/Debug gizmos

    private void OnDrawGizmosSelected()
    {
        if (!drawGizmos) return;

        Gizmos.color = Color.red;
        if (spawnPointTop != null) Gizmos.DrawSphere(spawnPointTop.position, 0.05f);
        if (spawnPointBottom != null) Gizmos.DrawSphere(spawnPointBottom.position, 0.05f);

        Gizmos.color = Color.green;
        if (acceptZoneTop != null) Gizmos.DrawWireCube(acceptZoneTop.bounds.center, acceptZoneTop.bounds.size);
        if (failZoneTop != null) Gizmos.DrawWireCube(failZoneTop.bounds.center, failZoneTop.bounds.size);
        if (acceptZoneBottom != null) Gizmos.DrawWireCube(acceptZoneBottom.bounds.center, acceptZoneBottom.bounds.size);
        if (failZoneBottom != null) Gizmos.DrawWireCube(failZoneBottom.bounds.center, failZoneBottom.bounds.size);
    }

    #endregion
}
