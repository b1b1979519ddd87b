// Microgame_FocusUp.cs
// - Uses microgame prefab references (not Canvas)
// - Supports prefab asset or scene-instance zones
// - Zone placement respects distance constraints and gauge endpoints
// - Tier-based zone scale support (Flow, Grind, Crunch)
// - Uses New Input System

using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Runs a timing microgame in which a needle moves back and forth between two endpoints and the
/// player presses when it lies over a Great or Good zone. OnStart sets up the zones for the chosen
/// tier, places them on the A-to-B line, and builds a ghost-trail pool. Each frame OnUpdate moves
/// the needle, drops trail ghosts and reads input. A hit adds to a score that wins at the tier
/// target; misses reset the score or use up a second chance before a loss.
/// </summary>
public class Microgame_FocusUp : MicrogameBase
{
    #region Inspector (core references and zone prefabs)
    [Header("Core references (prefab-local, not Canvas)")]
    [Tooltip("The needle Transform already in the microgame prefab (we will move this).")]
    [SerializeField] private Transform needleTransform;
    [Tooltip("Endpoint A (Transform) for the needle path.")]
    [SerializeField] private Transform needlePointA;
    [Tooltip("Endpoint B (Transform) for the needle path.")]
    [SerializeField] private Transform needlePointB;
    [Tooltip("BoxCollider2D on the FocusGauge that defines the allowed spawn area for zones.")]
    [SerializeField] private BoxCollider2D focusGaugeCollider;

    [Header("Zone prefabs and parenting")]
    [Tooltip("Prefab or scene instance for Good zone. If prefab asset provided, it will be instantiated under zonesParent.")]
    [SerializeField] private GameObject goodFocusZonePrefab;
    [Tooltip("Prefab or scene instance for Great zone. If prefab asset provided, it will be instantiated under zonesParent.")]
    [SerializeField] private GameObject greatFocusZonePrefab;
    [Tooltip("Parent transform for instantiated zones and PAFX (optional). If null, microgame root will be used).")]
    [SerializeField] private Transform zonesParent;
    // cached runtime parent used for instantiated zones and PAFX
    private Transform runtimeParentForZones;

    /// <summary>
    /// Chosen by PlaceZonesWithConstraints only when 20 random tries find no Good position at an
    /// allowed distance from the Great zone.
    /// </summary>
    public enum ZoneFallbackMode { Clamp, Shrink, ForceEnds }
    [Tooltip("If zone placement constraints are impossible, choose fallback behavior.")]
    [SerializeField] private ZoneFallbackMode fallbackMode = ZoneFallbackMode.Clamp;
    #endregion

    #region Inspector (ghost trail, sounds, PAFX and tier zone scale overrides)
    [Header("Trail (ghost)")]
    [Tooltip("Prefab for needle trail ghost. If null, no trail is spawned.")]
    [SerializeField] private GameObject ghostNeedlePrefab;
    [SerializeField] private Transform trailParent;

    [Header("PAFX & sounds")]
    [SerializeField] private AudioClip goodFocusSound;
    [SerializeField] private AudioClip greatFocusSound;
    [SerializeField] private AudioClip missFocusSound;
    [Tooltip("Visual effect prefab for Good (spawned at PAFXSpawnTransform or needle position)")]
    [SerializeField] private GameObject goodFocusPAFXPrefab;
    [Tooltip("Visual effect prefab for Great")]
    [SerializeField] private GameObject greatFocusPAFXPrefab;
    [Tooltip("Visual effect prefab for Miss")]
    [SerializeField] private GameObject missFocusPAFXPrefab;
    [Tooltip("Where to spawn PAFX (optional). If null, needleTransform.position is used.")]
    [SerializeField] private Transform PAFXSpawnTransform;

    /// <summary>
    /// Both components are written into the zone's localScale by ApplyZoneScale, which runs before
    /// placement, so these values set the widths that the placement code later measures.
    /// </summary>
    [Header("Zone scale per tier (localScale.x value used)")]
    [Tooltip("Set localScale.x for Great zone in Flow tier (y preserved).")]
    [SerializeField] private Vector2 greatZoneScaleFlow = new Vector2(1.0f, 1f);
    [SerializeField] private Vector2 goodZoneScaleFlow = new Vector2(1.8f, 1f);
    [Tooltip("Set localScale.x for Grind tier (smaller).")]
    [SerializeField] private Vector2 greatZoneScaleGrind = new Vector2(0.6f, 1f);
    [SerializeField] private Vector2 goodZoneScaleGrind = new Vector2(1.2f, 1f);
    [Tooltip("Set localScale.x for Crunch tier (smallest).")]
    [SerializeField] private Vector2 greatZoneScaleCrunch = new Vector2(0.35f, 1f);
    [SerializeField] private Vector2 goodZoneScaleCrunch = new Vector2(0.9f, 1f);
    #endregion

    #region Inspector (distance constraints and speed/target per tier)
    /// <summary>
    /// Measured between zone centers along the A-to-B line. A negative minimum is treated as 0, and
    /// a maximum below the minimum is raised to equal it.
    /// </summary>
    [Header("Distance constraints (world units)")]
    [Tooltip("Minimum center-to-center world distance between good & great zones.")]
    [SerializeField] private float minFocusZoneDistance = 1.0f;
    [Tooltip("Maximum center-to-center world distance between good & great zones.")]
    [SerializeField] private float maxFocusZoneDistance = 4.0f;

    /// <summary>
    /// Needle speed is in world units per second, passed to Vector3.MoveTowards. A Great hit adds 2
    /// and a Good hit adds 1, so a Flow target of 3 is reached by one Great and one Good.
    /// </summary>
    [Header("Speeds & targets (per-tier)")]
    [SerializeField] private float needleSpeedFlow = 2.5f;
    [SerializeField] private float needleSpeedGrind = 4.0f;
    [SerializeField] private float needleSpeedCrunch = 6.0f;
    [SerializeField] private int targetFocusFlow = 3;
    [SerializeField] private int targetFocusGrind = 4;
    [SerializeField] private int targetFocusCrunch = 5;
    /// <summary>
    /// The sample interval is in seconds between ghosts, and the lifetime is how long each ghost
    /// stays active. If ghosts are made faster than they expire, more than ghostPoolSize are live
    /// at once and the pool reuses active ones.
    /// </summary>
    [SerializeField] private float trailSampleInterval = 0.05f;
    [SerializeField] private float trailGhostLifetime = 0.25f;
    [SerializeField] private int ghostPoolSize = 12;

    [SerializeField] private float goodFocusPAFXDuration = 0.6f;
    [SerializeField] private float greatFocusPAFXDuration = 0.6f;
    [SerializeField] private float missFocusPAFXDuration = 0.6f;
    #endregion

    #region Runtime state and private vars
    // runtime state
    private GameObject goodZoneInstance;
    private GameObject greatZoneInstance;

    /// <summary>
    /// The endpoint the needle is heading to and the one it will head to next; they swap each time
    /// the needle arrives.
    /// </summary>
    private Transform currentTargetPoint;
    private Transform otherPoint;
    /// <summary>
    /// Cached at start from the endpoint positions, so moving the endpoints during play does not
    /// change placement or hit tests, although the needle still follows the live endpoint
    /// positions.
    /// </summary>
    private Vector3 pointAWorld;
    private Vector3 pointBWorld;
    private Vector3 axisAB;
    private float gaugeLength;
    private float needleSpeed = 1f;
    /// <summary>
    /// Only the score at or above targetFocus wins; focusScore goes back to 0 on a miss when it is
    /// above 0.
    /// </summary>
    private int focusScore = 0;
    /// <summary>
    /// Lets one miss at a score of 0 pass without a loss. It resets only in OnStart.
    /// </summary>
    private bool secondChanceAvailable = true;
    private int targetFocus = 3;
    private float trailAcc;
    private List<GameObject> ghostPool = new List<GameObject>();
    private bool started;

    // input
    private bool inputPressedThisFrame;
    #endregion

    #region Randomization and debug settings
    [Header("Randomization")]
    [Tooltip("Optional: if true use fixed random seed for deterministic behavior (useful for tests).")]
    [SerializeField] private bool useFixedSeed = false;
    [SerializeField] private int fixedSeed = 12345;

    [Header("Debug")]
    [SerializeField] private bool drawGizmos = true;
    #endregion

    #region Lifecycle
    /// <summary>
    /// Order matters: the seed is set before any random draw, zone instances must exist before
    /// ApplyZoneScale, and scaling must happen before PlaceZonesWithConstraints reads the zone
    /// widths. On a failed check the game reports a loss and leaves started false, so OnUpdate does
    /// nothing.
    /// </summary>
    protected override void OnStart(DifficultyTier tier)
    {
        // Sets Unity's shared random state, which fixes the starting direction and both zone
        // positions for a given seed.
        if (useFixedSeed) UnityEngine.Random.InitState(fixedSeed);

        if (!ValidateInspector())
        {
            Debug.LogError("[Microgame_FocusUp] Validation failed - missing references.");
            ReportLoss();
            return;
        }

        // initialize points/axis
        pointAWorld = needlePointA.position;
        pointBWorld = needlePointB.position;
        axisAB = (pointBWorld - pointAWorld).normalized;
        gaugeLength = Vector3.Distance(pointAWorld, pointBWorld);
        // A zero length would give a zero axis and make the 0..1 positions meaningless, since
        // every fraction is divided by this length.
        if (gaugeLength <= 0.0001f)
        {
            Debug.LogError("[Microgame_FocusUp] NeedlePointA and NeedlePointB are at same position or very close. Aborting.");
            ReportLoss();
            return;
        }

        // determine runtime parent for zones and PAFX
        runtimeParentForZones = (zonesParent != null) ? zonesParent : this.transform;

        // If prefabs are scene instances (not assets), ensure they are valid parented objects and not null.
        SetupZoneInstances();

        // tier params
        switch (tier)
        {
            // A tier not listed here keeps the field defaults: speed 1, target 3, and the zones'
            // own scale.
            case DifficultyTier.Flow:
                needleSpeed = needleSpeedFlow;
                targetFocus = targetFocusFlow;
                ApplyZoneScale(greatZoneScaleFlow, goodZoneScaleFlow);
                break;
            case DifficultyTier.Grind:
                needleSpeed = needleSpeedGrind;
                targetFocus = targetFocusGrind;
                ApplyZoneScale(greatZoneScaleGrind, goodZoneScaleGrind);
                break;
            case DifficultyTier.Crunch:
                needleSpeed = needleSpeedCrunch;
                targetFocus = targetFocusCrunch;
                ApplyZoneScale(greatZoneScaleCrunch, goodZoneScaleCrunch);
                break;
        }

        // random initial direction
        bool dirAtoB = UnityEngine.Random.value < 0.5f;
        // Picks which endpoint the needle heads to first, with even odds. The needle starts from
        // wherever it already sits in the prefab.
        currentTargetPoint = dirAtoB ? needlePointA : needlePointB;
        otherPoint = dirAtoB ? needlePointB : needlePointA;

        // Position zones (constraints, fallback)
        PlaceZonesWithConstraints();

        // Setup ghost pool
        SetupGhostPool();

        focusScore = 0;
        secondChanceAvailable = true;
        started = true;
    }

    /// <summary>
    /// The order within the frame means a press is judged against the needle position after this
    /// frame's move.
    /// </summary>
    protected override void OnUpdate()
    {
        if (!isGameActive || !started) return;

        // 1) Move needle
        UpdateNeedleMovement();

        // 2) Sample ghost trail
        UpdateTrailSampling();

        // 3) Input
        HandleInput();
    }

    /// <summary>
    /// Zones cloned from assets are destroyed and scene zones are only hidden, so a later OnStart
    /// can reuse the scene objects.
    /// </summary>
    protected override void OnEnd()
    {
        // cleanup zone instances if they were instantiated
        CleanupZones();
        CleanupGhosts();
        started = false;
    }
    #endregion

    #region Validation / setup
    /// <summary>
    /// Only the needle, both endpoints and the gauge collider are required. A missing zone prefab
    /// just leaves that zone null, and every later step skips null zones.
    /// </summary>
    private bool ValidateInspector()
    {
        if (needleTransform == null) { Debug.LogError("[Microgame_FocusUp] needleTransform is not assigned."); return false; }
        if (needlePointA == null) { Debug.LogError("[Microgame_FocusUp] needlePointA is not assigned."); return false; }
        if (needlePointB == null) { Debug.LogError("[Microgame_FocusUp] needlePointB is not assigned."); return false; }
        if (focusGaugeCollider == null) { Debug.LogError("[Microgame_FocusUp] focusGaugeCollider is not assigned."); return false; }
        if (goodFocusZonePrefab == null) Debug.LogWarning("[Microgame_FocusUp] goodFocusZonePrefab not assigned - placement will skip Good zone.");
        if (greatFocusZonePrefab == null) Debug.LogWarning("[Microgame_FocusUp] greatFocusZonePrefab not assigned - placement will skip Great zone.");
        if (trailParent == null) trailParent = this.transform;
        return true;
    }

    private void SetupZoneInstances()
    {
        // If prefab is a scene instance (not asset), prefab variable might be a GameObject already with scene instance.
        goodZoneInstance = SetupPrefabInstance(goodFocusZonePrefab, runtimeParentForZones, "GoodFocusZone_Instance");
        greatZoneInstance = SetupPrefabInstance(greatFocusZonePrefab, runtimeParentForZones, "GreatFocusZone_Instance");
    }

    /// <summary>
    /// Unity gives a prefab asset a scene that is not valid, so scene.IsValid separates objects
    /// already in a scene, which are reparented and reused, from assets, which are cloned. Either
    /// way the result starts inactive and is shown later by placement.
    /// </summary>
    private GameObject SetupPrefabInstance(GameObject prefabOrInstance, Transform parent, string nameIfInstanced)
    {
        if (prefabOrInstance == null) return null;

        // If this GameObject is part of a scene (not a prefab asset), it will be non-null and possibly a scene object.
        // We allow both. If it's a scene instance, reparent it to parent to keep things organized.
        // If it's an asset (prefab asset reference), instantiate a copy under parent.
        if (prefabOrInstance.scene.IsValid())
        {
            // scene instance (authored in the scene) - move under parent optionally.
            if (!prefabOrInstance.transform.IsChildOf(parent))
            {
                // Passing true keeps the object's world position, rotation and scale while
                // changing its parent.
                prefabOrInstance.transform.SetParent(parent, true);
            }
            prefabOrInstance.SetActive(false);
            return prefabOrInstance;
        }
        else
        {
            // asset prefab path -> instantiate
            var inst = Instantiate(prefabOrInstance, parent, true);
            inst.name = nameIfInstanced;
            inst.SetActive(false);
            return inst;
        }
    }

    /// <summary>
    /// Works on the instances, not the prefab fields, so an authored scene zone keeps the tier
    /// scale it was last given.
    /// </summary>
    private void ApplyZoneScale(Vector2 greatScale, Vector2 goodScale)
    {
        if (greatZoneInstance != null)
        {
            greatZoneInstance.transform.localScale = ReplaceXY(greatZoneInstance.transform.localScale, greatScale);
        }
        if (goodZoneInstance != null)
        {
            goodZoneInstance.transform.localScale = ReplaceXY(goodZoneInstance.transform.localScale, goodScale);
        }
    }

    private Vector3 ReplaceXY(Vector3 orig, Vector2 newXY)
    {
        // The tier values replace x and y outright; only z is kept from the current scale.
        return new Vector3(newXY.x, newXY.y, orig.z);
    }

    // Core: positions both zones along pointA->pointB axis obeying distance constraints and gauge endpoints.
    private void PlaceZonesWithConstraints()
    {
        // Positions are fractions from 0 at A to 1 at B, and each zone's range is shrunk by its
        // half width so that its edges stay between the endpoints. Example: L=10 and halfGreat=0.5
        // give a Great range of 0.05..0.95.
        if (greatZoneInstance == null && goodZoneInstance == null) return;

        // local coords along A->B line in [0,1]
        float L = gaugeLength; // world length of line
        if (L <= 0.0001f) return;

        // Renderers on inactive objects are not found or measured, so the zones are shown before
        // their widths are read.
        if (greatZoneInstance != null) greatZoneInstance.SetActive(true);
        if (goodZoneInstance != null) goodZoneInstance.SetActive(true);

        // half width along axis in world units
        float halfGreat = GetHalfWidthWorld(greatZoneInstance);
        float halfGood = GetHalfWidthWorld(goodZoneInstance);

        // base lower/upper bounds so zone doesn't extend beyond endpoints
        float greatMin = halfGreat / L;
        float greatMax = 1f - (halfGreat / L);
        float goodMin = halfGood / L;
        float goodMax = 1f - (halfGood / L);

        // sanitize ranges
        greatMin = Mathf.Clamp01(greatMin);
        greatMax = Mathf.Clamp01(greatMax);
        goodMin = Mathf.Clamp01(goodMin);
        goodMax = Mathf.Clamp01(goodMax);

        // A zone wider than the gauge makes min exceed max, so it is centered at 0.5 instead.
        if (greatMin > greatMax) { greatMin = greatMax = 0.5f; } // pathological small length
        if (goodMin > goodMax) { goodMin = goodMax = 0.5f; }

        // distance constraints (world distance between centers)
        float minDist = Mathf.Max(0f, minFocusZoneDistance);
        // Raising the maximum to at least the minimum keeps the distance window from being empty.
        float maxDist = Mathf.Max(minDist, maxFocusZoneDistance);

        // precompute max allowed center-to-center distance given same size edges and not going outside this gauge:
        // Max possible center-to-center along axis is L - (halfGreat + halfGood) -> subtract sizes
        float maxAllowedByLength = Mathf.Max(0f, L - (halfGreat + halfGood));

        // we'll sample continuous candidate for great
        float greatCandidate = 0.5f;
        // The Great zone is placed freely, and only the Good zone is fitted around it.
        if (greatZoneInstance != null)
        {
            // choose random in [greatMin, greatMax]
            greatCandidate = UnityEngine.Random.Range(greatMin, greatMax);
        }

        // Now choose good candidate such that distance constraints are satisfied.
        float goodCandidate = 0.5f;
        if (goodZoneInstance != null)
        {
            bool placed = false;
            int attempts = 0;
            int maxAttempts = 20;
            // Rejection sampling: each try draws a Good position anywhere in its range and keeps
            // it if the world distance is within limits. Example: Great at 0.3 and a try at 0.55
            // with L=10 is 2.5 units apart, which passes a 1..4 window.
            while (!placed && attempts < maxAttempts)
            {
                attempts++;
                float candidate = UnityEngine.Random.Range(goodMin, goodMax);
                float worldDist = Mathf.Abs(candidate - greatCandidate) * L;
                if (worldDist >= minDist && worldDist <= maxDist)
                {
                    goodCandidate = candidate;
                    placed = true;
                    break;
                }
            }
            // If every try failed, goodCandidate is still 0.5 until the chosen fallback sets it.
            if (!placed)
            {
                // fallback modes
                switch (fallbackMode)
                {
                    // Clamp narrows the distance window to what the gauge can hold, then looks for
                    // good positions on either side of the great center. Example: L=10, halfGreat=0.5,
                    // halfGood=0.9 gives maxAllowedByLength=8.6, so a maxDist of 4 stays 4 and the
                    // windows are great±0.1..0.4.
                    case ZoneFallbackMode.Clamp:
                        // clamp desired distance into allowed max by length
                        float desiredMax = Mathf.Min(maxDist, maxAllowedByLength);
                        float desiredMin = Mathf.Min(minDist, desiredMax); // clamp min such that <= max
                        // compute allowed candidate windows around greatCandidate
                        float leftMin = Mathf.Max(goodMin, greatCandidate - (desiredMax / L));
                        float leftMax = Mathf.Min(goodMax, greatCandidate - (desiredMin / L));
                        float rightMin = Mathf.Max(goodMin, greatCandidate + (desiredMin / L));
                        float rightMax = Mathf.Min(goodMax, greatCandidate + (desiredMax / L));
                        // pick randomly from any window that's valid
                        bool validLeft = (leftMin <= leftMax);
                        bool validRight = (rightMin <= rightMax);
                        if (validLeft && validRight)
                        {
                            goodCandidate = UnityEngine.Random.value < 0.5f ? UnityEngine.Random.Range(leftMin, leftMax) : UnityEngine.Random.Range(rightMin, rightMax);
                        }
                        else if (validLeft)
                        {
                            goodCandidate = UnityEngine.Random.Range(leftMin, leftMax);
                        }
                        else if (validRight)
                        {
                            goodCandidate = UnityEngine.Random.Range(rightMin, rightMax);
                        }
                        else
                        {
                            // No valid windows even after clamping: fallback to choosing any side maximal within goodMin..goodMax
                            goodCandidate = greatCandidate < 0.5f ? Mathf.Min(goodMax, greatCandidate + (desiredMin / L)) : Mathf.Max(goodMin, greatCandidate - (desiredMin / L));
                        }
                        break;

                    // The shrink factor is the fraction of the combined half widths that fits in
                    // the length. Example: L=4 with both half widths 1.5 gives
                    // maxAllowedByLength=1 and factor 1/3. The fresh Good position is drawn
                    // without rechecking the distance limits.
                    case ZoneFallbackMode.Shrink:
                        // Attempt shrinking sizes: reduce local sizes (x) proportionally so both can be placed
                        float totalSize = halfGreat + halfGood;
                        if (totalSize > 0f)
                        {
                            float factor = Mathf.Min(1f, maxAllowedByLength / totalSize);
                            if (factor < 1f)
                            {
                                // apply shrink visually on instances (we scale localScale.x)
                                if (greatZoneInstance != null) ScaleInstanceX(greatZoneInstance, factor);
                                if (goodZoneInstance != null) ScaleInstanceX(goodZoneInstance, factor);
                                // recompute half widths after shrink
                                halfGreat = GetHalfWidthWorld(greatZoneInstance);
                                halfGood = GetHalfWidthWorld(goodZoneInstance);
                                // recompute local bounds and candidates
                                greatMin = halfGreat / L;
                                greatMax = 1f - (halfGreat / L);
                                goodMin = halfGood / L;
                                goodMax = 1f - (halfGood / L);
                                // pick fresh candidates (random)
                                greatCandidate = UnityEngine.Random.Range(greatMin, greatMax);
                                goodCandidate = UnityEngine.Random.Range(goodMin, goodMax);
                                placed = true;
                                // This break leaves the switch and skips the end placement below.
                                break;
                            }
                        }
                        // can't shrink enough -> place good at the opposite end
                        goodCandidate = (greatCandidate < 0.5f) ? goodMax : goodMin;
                        break;

                    case ZoneFallbackMode.ForceEnds:
                    default:
                        // keep great within the gauge range
                        greatCandidate = Mathf.Clamp01(greatCandidate);
                        // place good at opposite far end of gauge
                        goodCandidate = (greatCandidate <= 0.5f) ? goodMax : goodMin;
                        break;
                }
            }
        }

        // Convert candidates 0..1 to world positions along A->B
        Vector3 worldGreat = (greatZoneInstance != null) ? pointAWorld + axisAB * (greatCandidate * L) : Vector3.zero;
        Vector3 worldGood = (goodZoneInstance != null) ? pointAWorld + axisAB * (goodCandidate * L) : Vector3.zero;

        // Position & rotate zones
        if (greatZoneInstance != null)
        {
            greatZoneInstance.transform.position = worldGreat;
            // Setting right points each zone's local x axis along the gauge, so its x scale is its
            // width along the needle path.
            greatZoneInstance.transform.right = axisAB;
            greatZoneInstance.SetActive(true);
        }
        if (goodZoneInstance != null)
        {
            goodZoneInstance.transform.position = worldGood;
            goodZoneInstance.transform.right = axisAB;
            goodZoneInstance.SetActive(true);
        }
    }

    /// <summary>
    /// Changes only x and keeps y and z, so shrinking narrows a zone along the gauge without
    /// changing its height.
    /// </summary>
    private void ScaleInstanceX(GameObject instance, float factor)
    {
        if (instance == null) return;
        Vector3 newScale = instance.transform.localScale;
        newScale.x *= factor;
        instance.transform.localScale = newScale;
    }

    // Determine world-space half width for a zone instance (uses renderers in children if available, otherwise scale)
    private float GetHalfWidthWorld(GameObject instance)
    {
        if (instance == null) return 0f;

        // attempt renderer bounds
        var renderer = instance.GetComponentInChildren<Renderer>();
        if (renderer != null)
        {
            // renderer.bounds.size.x is world width along X axis (approx if rotated compute via projection)
            return renderer.bounds.size.x * 0.5f;
        }

        // fallback assume scale.x * 0.5
        return Mathf.Abs(instance.transform.localScale.x * 0.5f);
    }
    #endregion

    #region Movement / trail / input / evaluation
    /// <summary>
    /// MoveTowards never passes the target, so the needle stops on the endpoint. Once within 0.001
    /// units it swaps targets and turns back from the next frame on.
    /// </summary>
    private void UpdateNeedleMovement()
    {
        if (needleTransform == null || currentTargetPoint == null) return;

        Vector3 pos = needleTransform.position;
        Vector3 targetPos = currentTargetPoint.position;
        float step = needleSpeed * Time.deltaTime;

        Vector3 newPos = Vector3.MoveTowards(pos, targetPos, step);
        needleTransform.position = newPos;

        if (Vector3.Distance(newPos, targetPos) <= 0.001f)
        {
            var tmp = currentTargetPoint;
            currentTargetPoint = otherPoint;
            otherPoint = tmp;
        }
    }

    /// <summary>
    /// Clearing the list before filling keeps a restart from holding references to ghosts that
    /// CleanupGhosts already destroyed. The pool is empty when there is no prefab.
    /// </summary>
    private void SetupGhostPool()
    {
        ghostPool.Clear();
        if (ghostNeedlePrefab == null) return;
        for (int i = 0; i < ghostPoolSize; i++)
        {
            // Passing false keeps the prefab's local transform under the parent;
            // UpdateTrailSampling sets the world pose later.
            var g = Instantiate(ghostNeedlePrefab, trailParent != null ? trailParent : this.transform, false);
            g.SetActive(false);
            ghostPool.Add(g);
        }
    }

    /// <summary>
    /// Returns the first inactive pooled ghost. When all are active it reuses the first, which
    /// moves a ghost that is still showing to the newest sample.
    /// </summary>
    private GameObject GetGhostFromPool()
    {
        if (ghostPool == null || ghostPool.Count == 0)
        {
            // dynamic instantiation fallback
            if (ghostNeedlePrefab == null) return null;
            // An empty pool creates a ghost that is never added to the list, so DisableAfter
            // destroys it when its lifetime ends.
            var go = Instantiate(ghostNeedlePrefab, trailParent != null ? trailParent : this.transform, false);
            go.SetActive(false);
            return go;
        }
        for (int i = 0; i < ghostPool.Count; i++)
            if (!ghostPool[i].activeSelf) return ghostPool[i];
        return ghostPool[0]; // recycle
    }

    /// <summary>
    /// The counter is reset to 0 rather than reduced, so at most one ghost is made per frame and
    /// the leftover time beyond the interval is dropped.
    /// </summary>
    private void UpdateTrailSampling()
    {
        if (ghostNeedlePrefab == null) return;
        trailAcc += Time.deltaTime;
        if (trailAcc >= trailSampleInterval)
        {
            trailAcc = 0f;
            var ghost = GetGhostFromPool();
            if (ghost == null) return;
            ghost.transform.position = needleTransform.position;
            ghost.transform.rotation = needleTransform.rotation;
            ghost.SetActive(true);
            // Each sample starts its own timer, so a reused ghost can have more than one timer
            // running, and the earliest one hides it.
            StartCoroutine(DisableAfter(ghost, trailGhostLifetime));
        }
    }

    /// <summary>
    /// Waits at least 0.01 seconds, counted in frame time, then hides the object. Objects not in
    /// the pool are destroyed as well as hidden.
    /// </summary>
    private IEnumerator DisableAfter(GameObject obj, float time)
    {
        if (obj == null) yield break;
        float acc = 0f;
        time = Mathf.Max(0.01f, time);
        while (acc < time)
        {
            acc += Time.deltaTime;
            yield return null;
        }
        if (obj != null) obj.SetActive(false);
        if (obj != null && !ghostPool.Contains(obj)) Destroy(obj);
    }

    /// <summary>
    /// A press from the mouse, the space key or the main touch counts once per frame, even if more
    /// than one arrives together. Touch is checked only when no other press was seen.
    /// </summary>
    private void HandleInput()
    {
        inputPressedThisFrame = false;
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame) inputPressedThisFrame = true;
        if (Keyboard.current != null && Keyboard.current.spaceKey.wasPressedThisFrame) inputPressedThisFrame = true;
        if (!inputPressedThisFrame && Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame) inputPressedThisFrame = true;

        if (inputPressedThisFrame) EvaluatePress();
    }

    /// <summary>
    /// The Great zone is checked first and the Good zone only when Great missed, so where zones
    /// overlap a press counts as Great. With a renderer the test uses its world bounding box, which
    /// must contain the needle on all three axes, z included. Without one, both positions are
    /// projected onto the gauge axis and compared with the half width plus 0.001.
    /// </summary>
    private void EvaluatePress()
    {
        Vector3 nPos = needleTransform.position;

        bool inGreat = false, inGood = false;
        if (greatZoneInstance != null)
        {
            var r = greatZoneInstance.GetComponentInChildren<Renderer>();
            if (r != null)
            {
                if (r.bounds.Contains(nPos)) inGreat = true;
            }
            else
            {
                // Distances before A on the axis are raised to 0, so any point behind A counts as
                // being at A.
                float localT = Mathf.Max(0f, Vector3.Dot(nPos - pointAWorld, axisAB));
                float zonePos = Mathf.Max(0f, Vector3.Dot(greatZoneInstance.transform.position - pointAWorld, axisAB));
                float halfW = GetHalfWidthWorld(greatZoneInstance);
                if (Mathf.Abs(localT - zonePos) <= halfW + 0.001f) inGreat = true;
            }
        }

        if (!inGreat && goodZoneInstance != null)
        {
            var r = goodZoneInstance.GetComponentInChildren<Renderer>();
            if (r != null)
            {
                if (r.bounds.Contains(nPos)) inGood = true;
            }
            else
            {
                float localT = Mathf.Max(0f, Vector3.Dot(nPos - pointAWorld, axisAB));
                float zonePos = Mathf.Max(0f, Vector3.Dot(goodZoneInstance.transform.position - pointAWorld, axisAB));
                float halfW = GetHalfWidthWorld(goodZoneInstance);
                if (Mathf.Abs(localT - zonePos) <= halfW + 0.001f) inGood = true;
            }
        }

        if (inGreat)
        {
            focusScore += 2;
            PlaySound(greatFocusSound);
            SpawnPAFX(greatFocusPAFXPrefab, greatFocusPAFXDuration);
        }
        else if (inGood)
        {
            focusScore += 1;
            PlaySound(goodFocusSound);
            SpawnPAFX(goodFocusPAFXPrefab, goodFocusPAFXDuration);
        }
        else
        {
            PlaySound(missFocusSound);
            SpawnPAFX(missFocusPAFXPrefab, missFocusPAFXDuration);

            // Example sequence from a score of 2: a miss resets it to 0, the next miss uses the
            // second chance, and a third miss reports a loss.
            if (focusScore > 0) focusScore = 0;
            else
            {
                if (secondChanceAvailable) secondChanceAvailable = false;
                else
                {
                    ReportLoss();
                    return;
                }
            }
        }

        // Checked after each hit or reset, so reaching the target with a single press wins at
        // once. Example: Flow target 3, a Good hit at a score of 2 gives 3 and a win.
        if (focusScore >= targetFocus)
        {
            ReportWin();
            return;
        }
    }

    private void PlaySound(AudioClip clip)
    {
        if (clip == null) return;
        // Plays the clip as a one-shot at the needle's position, with no AudioSource needed on
        // this object.
        AudioSource.PlayClipAtPoint(clip, needleTransform.position);
    }

    /// <summary>
    /// Effects spawn with no rotation under the zones parent and are destroyed after their
    /// duration. With a duration of 0 or less they stay until the parent is destroyed.
    /// </summary>
    private void SpawnPAFX(GameObject prefab, float duration)
    {
        if (prefab == null) return;
        var parent = (runtimeParentForZones != null) ? runtimeParentForZones : this.transform;
        Vector3 pos = (PAFXSpawnTransform != null) ? PAFXSpawnTransform.position : needleTransform.position;
        var go = Instantiate(prefab, pos, Quaternion.identity, parent);
        if (duration > 0f) Destroy(go, duration);
    }
    #endregion

    #region Cleanup
    /// <summary>
    /// The prefab field, not the instance, decides the branch: an asset field means the instance is
    /// a clone and is destroyed, while a scene object is only deactivated and stays under its new
    /// parent.
    /// </summary>
    private void CleanupZones()
    {
        if (goodZoneInstance != null)
        {
            // if instance was created from prefab asset (we used instantiate), destroy, else deactivate
            if (goodFocusZonePrefab != null && !goodFocusZonePrefab.scene.IsValid())
            {
                Destroy(goodZoneInstance);
            }
            else goodZoneInstance.SetActive(false);
            goodZoneInstance = null;
        }
        if (greatZoneInstance != null)
        {
            if (greatFocusZonePrefab != null && !greatFocusZonePrefab.scene.IsValid())
            {
                Destroy(greatZoneInstance);
            }
            else greatZoneInstance.SetActive(false);
            greatZoneInstance = null;
        }
    }

    /// <summary>
    /// Only pooled ghosts are destroyed here. A ghost made when the pool was empty is destroyed by
    /// its own timer.
    /// </summary>
    private void CleanupGhosts()
    {
        if (ghostPool != null)
        {
            foreach (var g in ghostPool)
                if (g != null) Destroy(g);
            ghostPool.Clear();
        }
    }
    #endregion

    #region Gizmos (level editor / debugging)
    /// <summary>
    /// Runs in the editor when the object is selected. Zone boxes appear only while the zone
    /// instances exist, which is between OnStart and OnEnd.
    /// </summary>
    private void OnDrawGizmosSelected()
    {
        if (!drawGizmos) return;
        if (needlePointA != null && needlePointB != null)
        {
            Gizmos.color = Color.cyan;
            Gizmos.DrawLine(needlePointA.position, needlePointB.position);
            Gizmos.DrawSphere(needlePointA.position, 0.05f);
            Gizmos.DrawSphere(needlePointB.position, 0.05f);
        }

        if (greatZoneInstance != null)
        {
            Gizmos.color = Color.yellow;
            Gizmos.DrawWireCube(greatZoneInstance.transform.position, GetRendererBoundsSize(greatZoneInstance));
        }
        if (goodZoneInstance != null)
        {
            Gizmos.color = Color.green;
            Gizmos.DrawWireCube(goodZoneInstance.transform.position, GetRendererBoundsSize(goodZoneInstance));
        }
        if (focusGaugeCollider != null)
        {
            Gizmos.color = Color.magenta;
            Gizmos.DrawWireCube(focusGaugeCollider.bounds.center, focusGaugeCollider.bounds.size);
        }
    }

    /// <summary>
    /// Uses the world bounding box of the first renderer found, or a 0.1-unit cube so that a zone
    /// without a renderer still shows a marker.
    /// </summary>
    private Vector3 GetRendererBoundsSize(GameObject go)
    {
        if (go == null) return Vector3.zero;
        var r = go.GetComponentInChildren<Renderer>();
        if (r != null) return r.bounds.size;
        return Vector3.one * 0.1f;
    }
    #endregion
}
