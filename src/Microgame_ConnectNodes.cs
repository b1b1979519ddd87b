using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

/// <summary>
/// Microgame_ConnectNodes — drag-and-drop cables into matching ports.
/// - The cable head may increment progress when it snaps into the matching port.
/// - if this option is enabled, mismatched cable releases animates back to its spawn point and is not
///   consumed, allowing the player to try again.
/// - supports runtime snapping while dragging the cable (no release required).
/// </summary>
public class Microgame_ConnectNodes : MicrogameBase
{
    public enum NodeType
    {
        Charging,
        USB,
        Audio,
        HDMI,
        TypeC,
        Ethernet
    }

    [Header("Spawns (N each)")]
    [SerializeField] private List<Transform> cableSpawnPoints = new List<Transform>();
    [SerializeField] private List<Transform> portSpawnPoints = new List<Transform>();

    [Header("Prefabs (N types)")]
    [SerializeField] private List<GameObject> cablePrefabs = new List<GameObject>();
    [SerializeField] private List<GameObject> portPrefabs = new List<GameObject>();

    [Header("Sticker Colors")]
    [SerializeField] private List<Color> stickerColors = new List<Color>()
    {
        Color.red, Color.green, Color.blue, Color.yellow, Color.magenta, Color.cyan
    };

    [Header("Sticker color options")]
    [Tooltip("If true, sticker colors are chosen without replacement for the set of spawned pairs (avoids duplicates).")]
    [SerializeField] private bool uniqueStickerColors = true;

    [Header("Counts per tier")]
    [SerializeField] private int flowCount = 3;
    [SerializeField] private int grindCount = 4;
    [SerializeField] private int crunchCount = 6;

    [Header("Wrong-snap behavior")]
    [Tooltip("If true, wrong cable type won't snap; the cable returns to spawn at returnSpeed).")]
    [SerializeField] private bool disallowWrongTypeSnap = true;
    [Tooltip("Default return speed for cables when they return to spawn (units/sec).")]
    [SerializeField] private float defaultReturnSpeed = 4.0f;

    [Header("Snap behavior")]
    [Tooltip("If true, axis-aligned bounding boxes intersect -> snap.")]
    [SerializeField] private bool snapOnBoundsIntersect = true;
    [Tooltip("If true, use precise oriented-box intersection (frame-independent).")]
    [SerializeField] private bool snapUseColliderTouch = false;

    [Header("Runtime snap options")]
    [Tooltip("If true, allow snapping immediately while the player is still holding/dragging the cable.")]
    [SerializeField] private bool allowSnapWhileDragging = false;

    [Header("Feedback (sound & particle)")]
    [Tooltip("One or more audio clips; a random clip is played when a cable connects to its port.")]
    [SerializeField] private List<AudioClip> connectSounds = new List<AudioClip>();
    [Tooltip("Particle prefab spawned when a cable connects to its paired port. Spawned at Port's child 'EffectSpawn' if present.")]
    [SerializeField] private GameObject connectParticlePrefab;

    [Header("Misc")]
    [SerializeField] private bool useSeed = false;
    [SerializeField] private int randomSeed = 0;

    private Camera mainCam;

    // internal
    private int spawnCount;
    private int connectedCount;

    private List<GameObject> activeCables = new List<GameObject>();
    private List<GameObject> activePorts = new List<GameObject>();

    // lookups & pair info
    private Dictionary<GameObject, Transform> cableSpawnLookup = new Dictionary<GameObject, Transform>();
    private Dictionary<GameObject, BoxCollider2D> portSnapZoneLookup = new Dictionary<GameObject, BoxCollider2D>();
    private Dictionary<GameObject, Transform> portSnapPosLookup = new Dictionary<GameObject, Transform>();
    private Dictionary<GameObject, BoxCollider2D> cableSnapZoneLookup = new Dictionary<GameObject, BoxCollider2D>();

    private class PairInfo
    {
        public int typeIndex;
        public Color stickerColor;
        public GameObject port;
        public bool connected;
    }
    private Dictionary<GameObject, PairInfo> cablePairInfo = new Dictionary<GameObject, PairInfo>();

    // drag
    private GameObject draggedCable = null;
    private CableVisualController draggedVis = null;
    private Vector3 dragOffset = Vector3.zero;
    private Transform grabbedGrabTransform = null;
    private bool useGrabTransform = false;

    protected override void OnStart(DifficultyTier tier)
    {
        if (useSeed) Random.InitState(randomSeed);
        if (mainCam == null) mainCam = Camera.main;

        if (!ValidateInspector())
        {
            ReportLoss();
            return;
        }

        // choose count by tier
        int chosenCount = flowCount;
        switch (tier)
        {
            case DifficultyTier.Flow: chosenCount = flowCount; break;
            case DifficultyTier.Grind: chosenCount = grindCount; break;
            case DifficultyTier.Crunch: chosenCount = crunchCount; break;
        }
        // The pair count is held between 1 and the smallest of the prefab and spawn point counts
        // of cables and ports. For example, crunchCount 6 with 4 cable prefabs and 5 spawns of
        // each gives 4 pairs.
        int pairTypeCount = Mathf.Min(cablePrefabs.Count, portPrefabs.Count);
        chosenCount = Mathf.Clamp(chosenCount, 1, Mathf.Min(pairTypeCount, Mathf.Min(cableSpawnPoints.Count, portSpawnPoints.Count)));
        // spawnCount is the number of connections needed to win, so it must equal the number of
        // pairs actually placed.
        spawnCount = Mathf.Min(chosenCount, cablePrefabs.Count);

        connectedCount = 0;
        CleanupAll();

        // --- Build unique typeIndex selection (avoid duplicate types) ---
        // Only indices that have both a cable and a port prefab can form a pair.
        List<int> availableTypes = new List<int>();
        for (int i = 0; i < pairTypeCount; i++) availableTypes.Add(i);

        List<int> selectedTypeIndices = new List<int>();
        // Each pick removes its type from the pool, so no two pairs share a cable type while
        // spawnCount stays within the prefab count.
        for (int i = 0; i < spawnCount; i++)
        {
            if (availableTypes.Count == 0)
            {
                for (int j = 0; j < pairTypeCount; j++) availableTypes.Add(j);
            }
            int rTypePos = Random.Range(0, availableTypes.Count);
            int chosenType = availableTypes[rTypePos];
            selectedTypeIndices.Add(chosenType);
            availableTypes.RemoveAt(rTypePos);
        }

        // --- Color pool ---
        List<Color> colorPool = new List<Color>(stickerColors);

        // --- copy spawn points and remove taken ones per spawn ---
        List<int> availableCableSpawnPos = new List<int>();
        for (int i = 0; i < cableSpawnPoints.Count; i++) availableCableSpawnPos.Add(i);

        List<int> availablePortSpawnPos = new List<int>();
        for (int i = 0; i < portSpawnPoints.Count; i++) availablePortSpawnPos.Add(i);

        // instantiate each selected pair into chosen spawn positions
        for (int pairIndex = 0; pairIndex < selectedTypeIndices.Count; pairIndex++)
        {
            int typeIndex = selectedTypeIndices[pairIndex];

            // Placement stops as soon as either spawn list has no free position left.
            if (availableCableSpawnPos.Count == 0 || availablePortSpawnPos.Count == 0)
            {
                break;
            }

            // Spawn positions are drawn at random and removed, so no two cables (and no two ports)
            // share a spawn point.
            int candidatePos = availableCableSpawnPos[Random.Range(0, availableCableSpawnPos.Count)];
            availableCableSpawnPos.Remove(candidatePos);
            Transform cableSpawn = cableSpawnPoints[candidatePos];

            int candidatePortPos = availablePortSpawnPos[Random.Range(0, availablePortSpawnPos.Count)];
            availablePortSpawnPos.Remove(candidatePortPos);
            Transform portSpawn = portSpawnPoints[candidatePortPos];

            // instantiate port under this manager
            GameObject portGO = Instantiate(portPrefabs[typeIndex], portSpawn.position, Quaternion.identity, this.transform);
            // The port and the cable come from the same index, so portPrefabs[i] and
            // cablePrefabs[i] must be the matching pair of one type.
            GameObject cableGO = Instantiate(cablePrefabs[typeIndex], cableSpawn.position, Quaternion.identity, this.transform);

            activePorts.Add(portGO);
            activeCables.Add(cableGO);

            // store spawn transform
            cableSpawnLookup[cableGO] = cableSpawn;

            // port snap zone + snap pos
            BoxCollider2D portZone = null;
            // A "PortSnapZone" child collider takes priority. Otherwise a BoxCollider2D on the
            // port root is used. Either can be null, and the snap test then falls back to a
            // distance check.
            var portZoneChild = portGO.transform.Find("PortSnapZone");
            if (portZoneChild != null)
            {
                portZone = portZoneChild.GetComponent<BoxCollider2D>();
            }
            if (portZone == null)
            {
                portZone = portGO.GetComponent<BoxCollider2D>();
            }
            portSnapZoneLookup[portGO] = portZone;

            Transform portSnapPos = portGO.transform.Find("PortSnapPos");
            // Without a "PortSnapPos" child, the cable snaps to the port's own origin.
            if (portSnapPos == null) portSnapPos = portGO.transform; // fallback
            portSnapPosLookup[portGO] = portSnapPos;

            // cable head snap zone (BoxCollider2D) - IMPORTANT
            BoxCollider2D cableZone = null;
            // The cable zone is looked for first at "CableHead/CableSnapZone". After that, any
            // BoxCollider2D in the hierarchy is used, which may not belong to the head.
            var headTransform = cableGO.transform.Find("CableHead");
            if (headTransform != null)
            {
                var czChild = headTransform.Find("CableSnapZone");
                if (czChild != null)
                {
                    cableZone = czChild.GetComponent<BoxCollider2D>();
                }
            }
            if (cableZone == null)
            {
                // fallback to any BoxCollider2D on or under the cable object
                cableZone = cableGO.GetComponentInChildren<BoxCollider2D>();
            }
            if (cableZone == null)
            {
                Debug.LogWarning($"[ConnectNodes] cable prefab '{cableGO.name}' has no CableSnapZone BoxCollider2D found.");
            }
            cableSnapZoneLookup[cableGO] = cableZone;

            // sticker color selection: unique (no duplicates) if enabled
            Color stickerColor;
            // With no sticker colours set, every sticker is white.
            if (stickerColors.Count == 0) stickerColor = Color.white;
            else if (uniqueStickerColors)
            {
                // refill pool when all colors have been used
                if (colorPool.Count == 0) colorPool = new List<Color>(stickerColors);
                int rc = Random.Range(0, colorPool.Count);
                stickerColor = colorPool[rc];
                colorPool.RemoveAt(rc);
            }
            else
            {
                // If not unique, simply pick a random color (may duplicate).
                stickerColor = stickerColors[Random.Range(0, stickerColors.Count)];
            }

            // Apply colors using helper that finds possible nested "ColorSticker" children
            AssignStickerColor(portGO, stickerColor);
            AssignStickerColor(cableGO, stickerColor);

            // cable visual controller
            CableVisualController vis = cableGO.GetComponent<CableVisualController>();
            // A CableVisualController is added when the prefab lacks one, so every spawned cable
            // has one.
            if (vis == null) vis = cableGO.AddComponent<CableVisualController>();
            // The tail stays anchored at the spawn point while the head is dragged around.
            vis.SetTailAnchor(cableSpawn);
            vis.returnSpeed = defaultReturnSpeed;

            // store pair info
            PairInfo info = new PairInfo()
            {
                typeIndex = typeIndex,
                stickerColor = stickerColor,
                port = portGO,
                connected = false
            };
            // Only cables with a PairInfo entry can be picked up or snapped.
            cablePairInfo[cableGO] = info;
        }
    }

    protected override void OnUpdate()
    {
        // Input is ignored once the round is no longer active.
        if (!isGameActive) return;
        HandleInput();
    }

    protected override void OnEnd()
    {
        CleanupAll();
    }

    #region Input / Drag / Drop

    private void HandleInput()
    {
        bool pressed = false;
        bool pressedThis = false;
        bool releasedThis = false;
        Vector2 screenPos = Vector2.zero;

        // When a mouse is present, it takes precedence over touch.
        if (Mouse.current != null)
        {
            pressed = Mouse.current.leftButton.isPressed;
            pressedThis = Mouse.current.leftButton.wasPressedThisFrame;
            releasedThis = Mouse.current.leftButton.wasReleasedThisFrame;
            screenPos = Mouse.current.position.ReadValue();
        }
        else if (Touchscreen.current != null)
        {
            pressed = Touchscreen.current.primaryTouch.press.isPressed;
            pressedThis = Touchscreen.current.primaryTouch.press.wasPressedThisFrame;
            releasedThis = Touchscreen.current.primaryTouch.press.wasReleasedThisFrame;
            screenPos = Touchscreen.current.primaryTouch.position.ReadValue();
        }

        // The camera is looked up again in case it was not ready at start.
        if (mainCam == null) mainCam = Camera.main;
        Vector2 worldPos = mainCam.ScreenToWorldPoint(screenPos);

        // start dragging: only allow dragging by clicking/touching the HEAD (or its children)
        if (pressedThis)
        {
            // OverlapPoint returns a single collider. The loop below walks up its parents to find
            // which active cable's "CableHead" it belongs to.
            Collider2D hit = Physics2D.OverlapPoint(worldPos);
            if (hit != null)
            {
                GameObject found = null;
                Transform t = hit.transform;
                while (t != null)
                {
                    foreach (var c in activeCables)
                    {
                        if (c == null) continue;
                        Transform head = c.transform.Find("CableHead");
                        if (head == null) continue;
                        if (t == head || t.IsChildOf(head))
                        {
                            // Cables that are already connected cannot be picked up again.
                            if (cablePairInfo.ContainsKey(c) && !cablePairInfo[c].connected)
                            {
                                found = c;
                                break;
                            }
                        }
                    }
                    if (found != null) break;
                    t = t.parent;
                }

                if (found != null)
                {
                    draggedCable = found;
                    draggedVis = draggedCable.GetComponent<CableVisualController>();
                    // Grabbing a cable mid-return stops the return animation, so the head stays
                    // under the cursor.
                    if (draggedVis != null) draggedVis.CancelReturn();

                    // find GrabPos
                    grabbedGrabTransform = null;
                    Transform head = draggedCable.transform.Find("CableHead");
                    if (head != null)
                    {
                        var grab = head.Find("GrabPos");
                        if (grab != null) grabbedGrabTransform = grab;
                    }

                    // if grab found: move head so that GrabPos is under cursor
                    if (grabbedGrabTransform != null && head != null)
                    {
                        // Save cableBodyEnd scene position because it might be parented to the head
                        Vector3 savedBodyEndPos = Vector3.zero;
                        bool hasBodyEnd = false;
                        if (draggedVis != null && draggedVis.cableBodyEnd != null)
                        {
                            hasBodyEnd = true;
                            savedBodyEndPos = draggedVis.cableBodyEnd.position;
                        }

                        // The head is shifted by the offset between GrabPos and the cursor. For
                        // example, GrabPos at (1,2) and the cursor at (3,2) moves the head by
                        // (2,0).
                        Vector3 headToGrab = grabbedGrabTransform.position; // world
                        Vector3 deltaToCursor = ((Vector3)worldPos) - headToGrab;

                        // move head to cursor (delta)
                        head.position += deltaToCursor;

                        // restore body end (so it remains at the rope end)
                        if (hasBodyEnd)
                        {
                            draggedVis.cableBodyEnd.position = savedBodyEndPos;
                        }

                        useGrabTransform = true;
                    }
                    else
                    {
                        // fallback:  keep old behavior if GrabPos missing
                        useGrabTransform = false;
                    }

                    // dragOffset is reset to zero here, so the drag code below places GrabPos, or
                    // the head, exactly at the cursor.
                    dragOffset = Vector3.zero;
                }
            }
        }

        // dragging
        if (pressed && draggedCable != null)
        {
            if (useGrabTransform && grabbedGrabTransform != null)
            {
                Transform head = draggedCable.transform.Find("CableHead");

                if (head != null)
                {
                    // Save body end before moving head
                    Vector3 savedBodyEndPos = Vector3.zero;
                    bool hasBodyEnd = false;
                    if (draggedVis != null && draggedVis.cableBodyEnd != null)
                    {
                        hasBodyEnd = true;
                        savedBodyEndPos = draggedVis.cableBodyEnd.position;
                    }

                    // Move head so GrabPos is at cursor
                    Vector3 headToGrab = grabbedGrabTransform.position;
                    Vector3 delta = ((Vector3)worldPos) - headToGrab;
                    head.position += delta;

                    // Restore body end to its saved position
                    if (hasBodyEnd)
                    {
                        draggedVis.cableBodyEnd.position = savedBodyEndPos;
                    }

                    // Ensure LR visible
                    if (draggedVis != null && draggedVis.lineRenderer != null && !draggedVis.lineRenderer.enabled)
                        draggedVis.lineRenderer.enabled = true;
                }
                else
                {
                    // Shouldn't happen ideally, but fallback:  set head if exists
                    if (draggedVis != null) draggedVis.SetHeadPosition(worldPos);
                    else draggedCable.transform.position = worldPos;
                }
            }
            else
            {
                // Original fallback behavior
                if (draggedVis != null)
                    draggedVis.SetHeadPosition(worldPos);
                else
                    draggedCable.transform.position = worldPos;
            }

            // allow runtime snapping while still dragging (if configured)
            if (allowSnapWhileDragging)
            {
                // On a successful snap, the drag state is cleared, so the release branch below
                // does not run a second snap on the same cable.
                if (TrySnapDraggedCableToPort(draggedCable, false)) // false => do NOT return on fail (only check)
                {
                    // cleanup drag state
                    grabbedGrabTransform = null;
                    useGrabTransform = false;
                    draggedCable = null;
                    draggedVis = null;
                }
            }
        }

        // releasing
        if (releasedThis && draggedCable != null)
        {
            // try snapping; if it fails, send the cable back to its spawn
            if (!TrySnapDraggedCableToPort(draggedCable, true)) // true => on fail, return as before (existing behavior)
            {
                // When the snap fails, the cable is sent back here even if disallowWrongTypeSnap
                // is off.
                CableVisualController vis = draggedCable.GetComponent<CableVisualController>();
                if (vis != null)
                {
                    vis.ReleaseAndReturnToSpawn();
                }
                else
                {
                    Transform spawn = cableSpawnLookup.ContainsKey(draggedCable) ? cableSpawnLookup[draggedCable] : null;
                    if (spawn != null) draggedCable.transform.position = spawn.position;
                }
            }

            // cleanup drag state
            grabbedGrabTransform = null;
            useGrabTransform = false;
            draggedCable = null;
            draggedVis = null;
        }
    }

    /// <summary>
    /// Attempt to snap dragged cable into its paired port.
    /// Returns true if snapped (connected). If returnOnFail is true, the cable is returned to spawn when not connected.
    /// This method is used both when releasing and (optionally) during dragging.
    /// </summary>
    private bool TrySnapDraggedCableToPort(GameObject cable, bool returnOnFail = true)
    {
        // Returns false without side effects for null or unknown cables, or a missing port.
        if (cable == null) return false;
        if (!cablePairInfo.ContainsKey(cable)) return false;

        PairInfo pair = cablePairInfo[cable];
        GameObject portGO = pair.port;
        if (portGO == null) return false;

        CableVisualController vis = cable.GetComponent<CableVisualController>();
        // Without a visual controller, the cable root position stands in for its snap point.
        Vector3 cableSnapWorld = (vis != null) ? vis.GetCableSnapPosWorld() : cable.transform.position;

        BoxCollider2D portZone = null;
        if (portSnapZoneLookup.ContainsKey(portGO)) portZone = portSnapZoneLookup[portGO];

        BoxCollider2D cableBox = null;
        if (cableSnapZoneLookup.ContainsKey(cable)) cableBox = cableSnapZoneLookup[cable];

        bool snapped = false;

        // Tests run in priority order: oriented boxes, then axis-aligned bounds, then
        // point-in-port-zone, then distance. The first two need both colliders.
        if (snapUseColliderTouch && portZone != null && cableBox != null)
        {
            snapped = BoxesIntersect(cableBox, portZone);
        }
        else if (snapOnBoundsIntersect && portZone != null && cableBox != null)
        {
            // Axis-aligned bounds grow with rotation, so this can report contact for rotated boxes
            // that do not actually touch.
            snapped = portZone.bounds.Intersects(cableBox.bounds);
        }
        else if (portZone != null)
        {
            // point-in-zone fallback
            snapped = portZone.bounds.Contains(cableSnapWorld);
        }
        else
        {
            // last fallback: distance-to-port-snap-pos
            float snapDist = 0.5f;
            float d = Vector2.Distance((portSnapPosLookup.ContainsKey(portGO) ? portSnapPosLookup[portGO] : portGO.transform).position, cableSnapWorld);
            snapped = (d < snapDist);
        }

        if (snapped)
        {
            Transform snapTransform = portSnapPosLookup.ContainsKey(portGO) ? portSnapPosLookup[portGO] : portGO.transform;

            if (vis != null)
            {
                vis.SnapTo(snapTransform);
            }
            else
            {
                cable.transform.position = snapTransform.position;
                cable.transform.SetParent(portGO.transform, true);
            }

            // Marking the pair connected blocks it from being grabbed again, so it cannot be
            // counted twice.
            pair.connected = true;
            cablePairInfo[cable] = pair;
            connectedCount++;

            // --- Play feedback: sound + particle ---
            PlayConnectFeedback(portGO);

            // The win is reported on the connection that brings the count up to spawnCount.
            if (connectedCount >= spawnCount)
            {
                ReportWin();
            }

            return true;
        }
        else
        {
            // mismatch handling can be done by caller if returnOnFail==false
            if (returnOnFail && disallowWrongTypeSnap)
            {
                if (vis != null)
                {
                    vis.ReleaseAndReturnToSpawn();
                }
                else
                {
                    Transform spawn = cableSpawnLookup.ContainsKey(cable) ? cableSpawnLookup[cable] : null;
                    if (spawn != null) cable.transform.position = spawn.position;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Play sound and spawn particle at the port. Destroys particle after its duration + buffer.
    /// If a child named "EffectSpawn" exists on the provided port, it will be used for spawn position.
    /// </summary>
    private void PlayConnectFeedback(GameObject port)
    {
        // A null port plays no sound and spawns no particles.
        if (port == null) return;

        // -- Sound: choose random of the assigned clips --
        if (connectSounds != null && connectSounds.Count > 0)
        {
            AudioClip clip = connectSounds[Random.Range(0, connectSounds.Count)];
            if (clip != null)
            {
                // play at port position
                AudioSource.PlayClipAtPoint(clip, port.transform.position);
            }
        }

        // -- Particle: instantiate and auto-destroy --
        if (connectParticlePrefab != null)
        {
            // spawn at child "EffectSpawn" if present, else at port position
            Transform spawnPoint = port.transform.Find("EffectSpawn");
            Vector3 spawnPos = (spawnPoint != null) ? spawnPoint.position : port.transform.position;

            // instantiate under this manager to keep hierarchy tidy
            GameObject ps = Instantiate(connectParticlePrefab, spawnPos, Quaternion.identity, this.transform);

            // compute total lifetime 
            ParticleSystem psComp = ps.GetComponent<ParticleSystem>();
            if (psComp != null)
            {
                // ps.main.duration is the particle system duration
                float durationSec = psComp.main.duration;

                // also get startLifetime (MinMaxCurve) to estimate particle lifetime if needed
                float particleLifetime = 0f;
                var st = psComp.main.startLifetime;
                // safe get: use constant if not using curves
                if (st.mode == ParticleSystemCurveMode.Constant)
                    particleLifetime = st.constant;
                else
                    particleLifetime = 2f; // conservative fallback

                // buffer to ensure all particles finish (some particles might outlive system duration)
                float buffer = 0.25f;
                // For example, duration 1 and lifetime 0.5 destroys the object after 1 + 0.5 +
                // 0.25 = 1.75 seconds.
                Destroy(ps, durationSec + particleLifetime + buffer);
            }
            else
            {
                // fallback: if we can't find ParticleSystem, destroy after a small delay
                Destroy(ps, 3f);
            }
        }
    }

    #endregion

    #region Helpers

    private void AssignStickerColor(GameObject go, Color c)
    {
        if (go == null) return;
        // Paths are tried in order: a cable head sticker, then a port housing sticker, then a
        // direct child. Only the first one found is coloured.
        Transform colorSticker = go.transform.Find("CableHead/ColorSticker");
        if (colorSticker == null)
        {
            colorSticker = go.transform.Find("PortHousing/ColorSticker");
        }
        if (colorSticker == null)
        {
            colorSticker = go.transform.Find("ColorSticker");
        }

        if (colorSticker != null)
        {
            SpriteRenderer sr = colorSticker.GetComponent<SpriteRenderer>();
            if (sr != null)
                sr.color = c;
            else
                Debug.LogWarning($"[AssignStickerColor] GameObject '{go.name}' has 'ColorSticker' but no SpriteRenderer.");
        }
        else
        {
            Debug.LogWarning($"[AssignStickerColor] GameObject '{go.name}' missing 'CableHead/ColorSticker' or 'PortHousing/ColorSticker'.");
        }
    }

    private bool ValidateInspector()
    {
        // Any missing list makes OnStart report a loss instead of spawning.
        if (cableSpawnPoints == null || cableSpawnPoints.Count < 1)
        {
            Debug.LogError("Assign at least 1 cable spawn point.");
            return false;
        }
        if (portSpawnPoints == null || portSpawnPoints.Count < 1)
        {
            Debug.LogError("Assign at least 1 port spawn point.");
            return false;
        }
        if (cablePrefabs == null || cablePrefabs.Count < 1)
        {
            Debug.LogError("Assign at least 1 cable prefab.");
            return false;
        }
        if (portPrefabs == null || portPrefabs.Count < 1)
        {
            Debug.LogError("Assign at least 1 port prefab.");
            return false;
        }
        // A count mismatch is only a warning, because pairing relies on matching indices.
        if (cablePrefabs.Count != portPrefabs.Count)
        {
            Debug.LogWarning("Cable and Port prefab counts differ. Ensure indices map to matching types.");
        }
        if (stickerColors == null || stickerColors.Count < 1)
        {
            Debug.LogWarning("No sticker colors set.");
        }
        return true;
    }

    private void CleanupAll()
    {
        // Destroy is deferred to the end of the frame, but the lists are cleared at once, so
        // nothing below still refers to the old objects.
        foreach (var c in activeCables) if (c != null) Destroy(c);
        foreach (var p in activePorts) if (p != null) Destroy(p);
        activeCables.Clear();
        activePorts.Clear();
        cableSpawnLookup.Clear();
        portSnapZoneLookup.Clear();
        portSnapPosLookup.Clear();
        cableSnapZoneLookup.Clear();
        cablePairInfo.Clear();
        // Drag state is cleared too, so a restart never continues a drag on a destroyed cable.
        draggedCable = null;
        draggedVis = null;
        grabbedGrabTransform = null;
        useGrabTransform = false;
    }

    #region Oriented box vs box  (2D SAT)
    /// <summary>
    /// Check if two BoxCollider2D instances (they may be rotated) intersect.
    /// Uses SAT (Separating Axis Theorem) for convex polygons (4 corners each).
    /// </summary>
    private bool BoxesIntersect(BoxCollider2D a, BoxCollider2D b)
    {
        if (a == null || b == null) return false;

        // gather world corners
        Vector2[] aCorners = GetBoxWorldCorners(a);
        Vector2[] bCorners = GetBoxWorldCorners(b);

        // Build axes (normals) from edges of both polygons
        // Use edges: (0->1) and (0->3) for each box
        Vector2[] axes = new Vector2[4];
        // Using the edge directions themselves, rather than their normals, is equivalent for
        // rectangles because each edge direction is the other edge's normal.
        axes[0] = (aCorners[1] - aCorners[0]).normalized; // edge a0->a1
        axes[1] = (aCorners[3] - aCorners[0]).normalized; // edge a0->a3
        axes[2] = (bCorners[1] - bCorners[0]).normalized; // edge b0->b1
        axes[3] = (bCorners[3] - bCorners[0]).normalized; // edge b0->b3

        // For each axis, project both polygons and test for overlap on that axis
        for (int i = 0; i < axes.Length; i++)
        {
            Vector2 axis = axes[i];

            // project box A
            float minA = float.PositiveInfinity, maxA = float.NegativeInfinity;
            for (int j = 0; j < 4; j++)
            {
                float proj = Vector2.Dot(aCorners[j], axis);
                if (proj < minA) minA = proj;
                if (proj > maxA) maxA = proj;
            }

            // project box B
            float minB = float.PositiveInfinity, maxB = float.NegativeInfinity;
            for (int j = 0; j < 4; j++)
            {
                float proj = Vector2.Dot(bCorners[j], axis);
                if (proj < minB) minB = proj;
                if (proj > maxB) maxB = proj;
            }

            // if separated on this axis then no intersection
            if (maxA < minB || maxB < minA)
            {
                return false;
            }
        }

        // no separating axis found -> boxes intersect
        return true;
    }

    /// <summary>
    /// Returns the 4 world-space corners of a BoxCollider2D (accounting for offset, scale, rotation).
    /// Order: CCW starting at bottom-left.
    /// </summary>
    private Vector2[] GetBoxWorldCorners(BoxCollider2D box)
    {
        // local corners around offset
        Vector2[] corners = new Vector2[4];
        Vector2 offset = box.offset;
        Vector2 size = box.size;
        // lossyScale combines the scale of every parent. Skew from non-uniform parent scaling is
        // not modelled.
        Vector3 lossy = box.transform.lossyScale;

        // Abs keeps the half-extents positive when the object is mirrored by a negative scale.
        float halfW = (size.x * 0.5f) * Mathf.Abs(lossy.x);
        float halfH = (size.y * 0.5f) * Mathf.Abs(lossy.y);

        Vector2[] localCorners = new Vector2[]
        {
            new Vector2(-halfW, -halfH),
            new Vector2( halfW, -halfH),
            new Vector2( halfW,  halfH),
            new Vector2(-halfW,  halfH)
        };

        // transform local corners (including offset) into world space using transform.TransformPoint
        Vector2 localCenter = box.transform.TransformPoint(offset);

        // Only rotation about Z is applied, which is all a 2D box can have.
        float rotZ = box.transform.eulerAngles.z * Mathf.Deg2Rad;
        float cos = Mathf.Cos(rotZ), sin = Mathf.Sin(rotZ);

        for (int i = 0; i < 4; ++i)
        {
            Vector2 lc = localCorners[i];
            // This is a standard 2D rotation. For example, the corner (1,0) rotated by 90° becomes
            // (0,1).
            Vector2 rotated = new Vector2(lc.x * cos - lc.y * sin, lc.x * sin + lc.y * cos);
            corners[i] = localCenter + rotated;
        }

        return corners;
    }
    #endregion

    #endregion
}
