/*
 * Runs a tap-to-remove microgame. A background room may be spawned during the preload. Bugs are
 * then spawned at random points, with the count and speed set by the difficulty tier, and each
 * frame a mouse click or primary touch removes the bug under it. OnStart fills activeBugs, which
 * OnUpdate and ProcessClickScreenPosition then read and shrink, and OnEnd empties it. ReportWin is
 * called on every frame that list is empty, so a round that spawned nothing wins at once.
 */
using UnityEngine;
using UnityEngine.InputSystem;
using System.Collections.Generic;

public class Microgame_FixBugs : MicrogameBase
{
    /// <summary>
    /// When this list has any entries, ChooseRandomBugPrefab picks from it alone; a null entry
    /// picked from it makes that one spawn skip with a warning.
    /// </summary>
    [Tooltip("If provided, one prefab will be randomly chosen per spawn.")]
    [SerializeField] private List<GameObject> bugPrefabs = new List<GameObject>();
    [Header("Fix Bugs Settings")]
    [Tooltip("Legacy single bug prefab (kept for compatibility). If bugPrefabs list is populated it will be ignored.")]
    [SerializeField] private GameObject bugPrefab;
    
    [Tooltip("A collider defining where bugs can spawn (optional).")]
    [SerializeField] private BoxCollider2D spawnArea;

    [Header("Background Rooms")]
    [Tooltip("Optional list of background room prefabs. One will be chosen at random when the microgame is preloaded.")]
    [SerializeField] private List<GameObject> backgroundRoomPrefabs = new List<GameObject>();

    [Tooltip("Optional Transform inside the microgame prefab where the background should be spawned. If null, background will be parented to this microgame's transform.")]
    [SerializeField] private Transform backgroundRoomPos;

    [Header("Difficulty Settings")]
    [SerializeField] private int flowCount = 3;
    [SerializeField] private int grindCount = 5;
    [SerializeField] private int crunchCount = 8;
    [SerializeField] private float grindSpeed = 2f;
    [SerializeField] private float crunchSpeed = 6f;

    /// <summary>
    /// Bugs leave this list only through a hit in ProcessClickScreenPosition or through OnEnd.
    /// </summary>
    private List<GameObject> activeBugs = new List<GameObject>();
    private float bugMoveSpeed;
    private Camera mainCam;

    /// <summary>
    /// Non-null means a background already exists, which blocks a second spawn until OnEnd clears
    /// it.
    /// </summary>
    private GameObject spawnedBackground;

    // Pick a random background room and spawn it early, before the microgame starts.
    public override void PreloadForTransition()
    {
        // OnStart never calls this, so a background appears only if the preload ran first.
        SpawnRandomBackground();
    }

    protected override void OnStart(DifficultyTier tier)
    {
        if (mainCam == null)
        {
            mainCam = Camera.main;
        }
        // These defaults hold if the tier matches none of the three cases below.
        int count = flowCount;
        bugMoveSpeed = 0f;

        switch (tier)
        {
            case DifficultyTier.Flow:
                count = flowCount;
                bugMoveSpeed = 0f; // Stationary
                break;
            case DifficultyTier.Grind:
                count = grindCount;
                bugMoveSpeed = grindSpeed;
                break;
            case DifficultyTier.Crunch:
                count = crunchCount;
                bugMoveSpeed = crunchSpeed;
                break;
        }

        SpawnBugs(count);
    }
    
    private void SpawnRandomBackground()
    {
        if (backgroundRoomPrefabs == null || backgroundRoomPrefabs.Count == 0)
            return;

        // If a background was already spawned (e.g., by preload), don't spawn another.
        if (spawnedBackground != null)
            return;

        // The integer overload excludes the maximum, so a Count of 3 yields index 0, 1 or 2.
        int index = Random.Range(0, backgroundRoomPrefabs.Count);
        GameObject prefab = backgroundRoomPrefabs[index];
        if (prefab == null)
            return;

        Vector3 spawnPos = transform.position;
        Quaternion spawnRot = Quaternion.identity;
        if (backgroundRoomPos != null)
        {
            spawnPos = backgroundRoomPos.position;
            spawnRot = backgroundRoomPos.rotation;
        }

        // Parenting to this transform keeps the room with the microgame until OnEnd destroys it.
        spawnedBackground = Instantiate(prefab, spawnPos, spawnRot, transform);
        if (spawnedBackground != null)
        {
            // Name it in the hierarchy for easier debugging
            spawnedBackground.name = prefab.name + "_BG";
        }
    }
    
    private void SpawnBugs(int count)
    {
        // Determine spawn bounds
        float minX = -8f, maxX = 8f, minY = -4f, maxY = 4f;
        
        if (spawnArea != null)
        {
            Bounds b = spawnArea.bounds;
            minX = b.min.x;
            maxX = b.max.x;
            minY = b.min.y;
            maxY = b.max.y;
        }

        for (int i = 0; i < count; i++)
        {
            // The float overload can return either bound, and z stays 0 for the 2D plane.
            Vector3 randomPos = new Vector3(
                Random.Range(minX, maxX),
                Random.Range(minY, maxY),
                0f
            );

            GameObject prefabToUse = ChooseRandomBugPrefab();
            if (prefabToUse == null)
            {
                Debug.LogWarning("[Microgame_FixBugs] No bug prefab assigned. Skipping spawn.");
                continue;
            }

            GameObject bug = Instantiate(prefabToUse, randomPos, Quaternion.identity, transform);
            activeBugs.Add(bug);
        }
    }

    private GameObject ChooseRandomBugPrefab()
    {
        if (bugPrefabs != null && bugPrefabs.Count > 0)
        {
            int index = Random.Range(0, bugPrefabs.Count);
            return bugPrefabs[index];
        }

        if (bugPrefab != null)
            return bugPrefab;

        return null;
    }

    protected override void OnUpdate()
    {
        bool tap = false;
        Vector2 screenPos = Vector2.zero;
        
        // Mouse input is checked first, so at most one tap is handled per frame even if both
        // devices fire.
        if (Mouse.current != null && Mouse.current.leftButton.wasPressedThisFrame)
        {
            tap = true;
            screenPos = Mouse.current.position.ReadValue();
        }
        else if (Touchscreen.current != null && Touchscreen.current.primaryTouch.press.wasPressedThisFrame)
        {
            tap = true;
            screenPos = Touchscreen.current.primaryTouch.position.ReadValue();
        }
        
        if (tap)
        {
            ProcessClickScreenPosition(screenPos);
        }

        // Handle movement for grind/crunch
        if (bugMoveSpeed > 0)
        {
            MoveBugs();
        }

        // Win condition: all bugs fixed (deleted)
        if (activeBugs.Count == 0)
        {
            ReportWin();
        }
    }
    
    private void ProcessClickScreenPosition(Vector2 screenPos)
    {
        if (mainCam == null) mainCam = Camera.main;
        if (mainCam == null) return;
        
        // The Vector2 converts to a Vector3 with z 0, and only the x and y of the result matter to
        // OverlapPoint.
        Vector3 mouseWorldPos = mainCam.ScreenToWorldPoint(screenPos);
        // Only one collider comes back, so a bug is removed only if that returned collider is the
        // bug or one of its descendants.
        Collider2D hit = Physics2D.OverlapPoint(mouseWorldPos);

        if (hit != null)
        {
            GameObject hitObject = hit.gameObject;
            // Check if we hit an active bug or its child

            GameObject bugToRemove = null;
            for (int i = 0; i < activeBugs.Count; i++)
            {
                GameObject bug = activeBugs[i];
                if (bug == null) continue;
                // IsChildOf also accepts a collider on any descendant of the bug, so multi-part
                // bug prefabs still register.
                if (hitObject == bug || hitObject.transform.IsChildOf(bug.transform))
                {
                    bugToRemove = bug;
                    break;
                }
            }

            if (bugToRemove != null)
            {
                // Only the first matching bug is removed per tap.
                activeBugs.Remove(bugToRemove);
                Destroy(bugToRemove);
            }
        }
    }

    private void MoveBugs()
    {
        for (int i = 0; i < activeBugs.Count; i++)
        {
            GameObject bug = activeBugs[i];
            if (bug == null) continue;

            // Simple random movement logic
            Vector3 moveDir = new Vector3(
                Random.Range(-1f, 1f),
                Random.Range(-1f, 1f),
                0f
            ) * bugMoveSpeed * Time.deltaTime;
            
            bug.transform.position += moveDir;
        }
    }

    protected override void OnEnd()
    {
        // Cleanup any remaining bugs
        for (int i = 0; i < activeBugs.Count; i++)
        {
            GameObject bug = activeBugs[i];
            if (bug != null) Destroy(bug);
        }
        // Clearing the list means the next OnStart begins with no leftover references.
        activeBugs.Clear();

        // Clean up spawned background if it was created
        if (spawnedBackground != null)
        {
            Destroy(spawnedBackground);
            // Resetting to null lets the next preload spawn a fresh random room.
            spawnedBackground = null;
        }
    }
}
