/*
 * Runs a pizza-defense microgame in which enemies spawn on a circle around the world origin and
 * walk toward the pizza, while the player drags them away with the mouse or a touch. Each frame,
 * OnUpdate reads input, spawns on a timer, moves the enemies that are not held, then checks for a
 * loss. The activeEnemies list and the draggedObject reference are shared across these steps. An
 * enemy that is held is neither moved nor able to trigger a loss. OnStart must run before
 * OnUpdate, because it caches the camera and sets the tier's speed and spawn interval.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;

public class Microgame_PizzaDef : MicrogameBase
{
    [Header("Pizza Defense Settings")]
    [Tooltip("The central object (Pizza) the enemies want to eat.")]
    [SerializeField] private Transform pizzaTransform;
    
    [Tooltip("The generic prefab with a CapsuleCollider2D and SpriteRenderer.")]
    [SerializeField] private GameObject baseEnemyPrefab;
    
    /// <summary>
    /// A distance of 1.0 means any enemy that is not held and is closer than one world unit to the
    /// pizza reports a loss.
    /// </summary>
    [Tooltip("How close an enemy must be to the pizza to cause a Game Over.")]
    [SerializeField] private float eatDistance = 1.0f;
    
    [Tooltip("Distance from center to spawn enemies (should be off-screen).")]
    [SerializeField] private float spawnRadius = 10.0f;

    /// <summary>
    /// Measured from the pizza, while spawning uses the world origin. With the pizza at the origin,
    /// a fresh enemy at radius 10 already sits outside this 9-unit limit.
    /// </summary>
    [Tooltip("If you drag an enemy past this distance and drop them, they are destroyed.")]
    [SerializeField] private float despawnRadius = 9.0f;

    [Tooltip("List of different teams and their sprites.")]
    [SerializeField] private List<EnemyRole> enemyRoles;

    /// <summary>
    /// Serializable so the inspector can edit list entries. Each spawn picks one role uniformly,
    /// then one sprite from that role.
    /// </summary>
    [System.Serializable]
    public struct EnemyRole
    {
        public string roleName;
        public Sprite[] sprites; // An array allows for multiple "variants" of a team
    }

    [Header("Difficulty Settings")]
    [SerializeField] private float flowSpeed = 2.0f; 
    [SerializeField] private float grindSpeed = 3.5f;
    [SerializeField] private float crunchSpeed = 5.5f;

    /// <summary>
    /// Intervals are in seconds between spawns. Smaller values spawn faster.
    /// </summary>
    [SerializeField] private float flowSpawnInterval = 1.5f; 
    [SerializeField] private float grindSpawnInterval = 1.0f;
    [SerializeField] private float crunchSpawnInterval = 0.6f;

    /// <summary>
    /// Set from the tier in OnStart. If the tier matches none of the three cases, these keep their
    /// earlier values, which are zero before any start.
    /// </summary>
    private float currentMoveSpeed;
    private float currentSpawnInterval;
    private float spawnTimer;
    
    /// <summary>
    /// Enemies spawned by this microgame. Entries leave the list only when dropped beyond
    /// despawnRadius or when OnEnd clears it.
    /// </summary>
    private List<GameObject> activeEnemies = new List<GameObject>();
    /// <summary>
    /// The enemy currently held by the pointer. MoveEnemies and CheckDefeatCondition skip it.
    /// </summary>
    private GameObject draggedObject = null;
    /// <summary>
    /// Cached in OnStart. HandleInput dereferences it every frame.
    /// </summary>
    private Camera mainCam;

    // --- LIFECYCLE ---

    protected override void OnStart(DifficultyTier tier)
    {
        // 1. Set Win Condition
        this.winCondition = WinCondition.SurviveTimer;

        // 2. Setup Camera
        if (mainCam == null) mainCam = Camera.main;

        // 3. Validation
        if (pizzaTransform == null) 
        {
            Debug.LogError("Pizza Transform not assigned! Using Center (0,0).");
            // A new GameObject sits at the world origin, so enemies then head to (0,0).
            pizzaTransform = new GameObject("TempPizza").transform;
        }

        // 4. Set Difficulty
        switch (tier)
        {
            case DifficultyTier.Flow:
                currentMoveSpeed = flowSpeed;
                currentSpawnInterval = flowSpawnInterval;
                break;
            case DifficultyTier.Grind:
                currentMoveSpeed = grindSpeed;
                currentSpawnInterval = grindSpawnInterval;
                break;
            case DifficultyTier.Crunch:
                currentMoveSpeed = crunchSpeed;
                currentSpawnInterval = crunchSpawnInterval;
                break;
        }

        // One enemy appears immediately rather than after the first full interval.
        SpawnEnemy();
    }

    protected override void OnUpdate()
    {
        // Input runs first, so an enemy grabbed this frame is already skipped by the movement step
        // and the loss check that follow.
        HandleInput();
        HandleSpawning();
        MoveEnemies();
        CheckDefeatCondition();
    }

    // --- GAMEPLAY LOOP ---

    void HandleInput()
    {
        bool isPressed = false;
        bool pressedThisFrame = false;
        bool releasedThisFrame = false;
        Vector2 inputPosition = Vector2.zero;

        // 1. Check Mouse
        if (Mouse.current != null)
        {
            // When a mouse exists it takes precedence, and any touchscreen is ignored.
            isPressed = Mouse.current.leftButton.isPressed;
            pressedThisFrame = Mouse.current.leftButton.wasPressedThisFrame;
            releasedThisFrame = Mouse.current.leftButton.wasReleasedThisFrame;
            inputPosition = Mouse.current.position.ReadValue();
        }
        // 2. Check Touch (if Mouse is null); read while lifted too, so the release is seen
        else if (Touchscreen.current != null)
        {
            isPressed = Touchscreen.current.primaryTouch.press.isPressed;
            pressedThisFrame = Touchscreen.current.primaryTouch.press.wasPressedThisFrame;
            releasedThisFrame = Touchscreen.current.primaryTouch.press.wasReleasedThisFrame;
            inputPosition = Touchscreen.current.primaryTouch.position.ReadValue();
        }

        // With neither mouse nor touchscreen, inputPosition stays at screen origin; nothing is
        // pressed so no drag starts or moves.
        Vector2 worldPos = mainCam.ScreenToWorldPoint(inputPosition);

        // 1. START DRAG
        if (pressedThisFrame)
        {
            // A zero direction turns the ray into a point query at worldPos. The Contains check
            // lets only listed enemies be grabbed, not the pizza or other colliders.
            RaycastHit2D hit = Physics2D.Raycast(worldPos, Vector2.zero);
            if (hit.collider != null && activeEnemies.Contains(hit.collider.gameObject))
            {
                draggedObject = hit.collider.gameObject;
            }
        }

        // 2. DURING DRAG
        if (isPressed && draggedObject != null)
        {
            // The enemy's centre snaps to the pointer. The Vector2 converts with z = 0.
            draggedObject.transform.position = worldPos;
        }

        // 3. END DRAG
        if (releasedThisFrame && draggedObject != null)
        {
            // Example with the pizza at (0,0) and despawnRadius 9: a drop at (9.5,0) destroys the
            // enemy, while a drop at (5,0) leaves it to resume walking.
            if (Vector2.Distance(draggedObject.transform.position, pizzaTransform.position) > despawnRadius)
            {
                activeEnemies.Remove(draggedObject);
                Destroy(draggedObject);
            }
            // Cleared whether or not the enemy was destroyed, so a kept enemy moves again and can
            // cause a loss.
            draggedObject = null;
        }
    }

    void HandleSpawning()
    {
        // At most one spawn happens per frame. The reset to zero discards overshoot: with an
        // interval of 1.0 and four 0.3 s frames, the timer reaches 1.2, spawns, and the 0.2 is
        // lost.
        spawnTimer += Time.deltaTime;
        if (spawnTimer >= currentSpawnInterval)
        {
            spawnTimer = 0f;
            SpawnEnemy();
        }
    }

    void SpawnEnemy()
    {
        // With no prefab assigned, nothing spawns and no error is logged.
        if (baseEnemyPrefab == null) return;

        // 1. Calculate spawn position
        float angle = Random.Range(0f, 360f) * Mathf.Deg2Rad;
        // A point on a circle of spawnRadius around the world origin, not around the pizza. For
        // example, an angle of 90° gives (0,10).
        Vector2 spawnPos = new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * spawnRadius;

        // 2. Instantiate the single generic prefab
        GameObject enemy = Instantiate(baseEnemyPrefab, spawnPos, Quaternion.identity, transform);

        // 3. Pick a random team and assign sprite
        if (enemyRoles != null && enemyRoles.Count > 0)
        {
            // The integer Random.Range excludes its upper bound, so the index runs from 0 to
            // Count-1.
            EnemyRole chosenRole = enemyRoles[Random.Range(0, enemyRoles.Count)];
            
            if (chosenRole.sprites != null && chosenRole.sprites.Length > 0)
            {
                Sprite randomSprite = chosenRole.sprites[Random.Range(0, chosenRole.sprites.Length)];
                // A prefab without a SpriteRenderer keeps its own sprite, but the enemy is still
                // tracked.
                SpriteRenderer sr = enemy.GetComponent<SpriteRenderer>();
                if (sr != null)
                {
                    sr.sprite = randomSprite;
                }
            }
        }

        activeEnemies.Add(enemy);
    }

    void MoveEnemies()
    {
        for (int i = 0; i < activeEnemies.Count; i++)
        {
            GameObject enemy = activeEnemies[i];
            // Unity objects that have been destroyed compare equal to null and are skipped.
            if (enemy == null) continue;
            if (enemy == draggedObject) continue; // Skip moving the one being dragged

            // Move towards pizza
            enemy.transform.position = Vector2.MoveTowards(
                enemy.transform.position, 
                pizzaTransform.position, 
                currentMoveSpeed * Time.deltaTime
            );

            // Rotate so capsules face the target
            Vector3 direction = pizzaTransform.position - enemy.transform.position;
            // Atan2 measures from +x, and subtracting 90° makes local up face the pizza. With the
            // pizza straight above, Atan2 gives 90°, so the angle is 0.
            float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg - 90f;
            enemy.transform.rotation = Quaternion.AngleAxis(angle, Vector3.forward);
        }
    }
    
    void CheckDefeatCondition()
    {
        foreach (GameObject enemy in activeEnemies)
        {
            // Skip the enemy currently being dragged so the player can "pull them away"
            if (enemy == draggedObject) continue;

            if (Vector2.Distance(enemy.transform.position, pizzaTransform.position) < eatDistance)
            {
                // The loop stops at the first enemy in range, so ReportLoss is called at most once
                // per frame.
                ReportLoss();
                break;
            }
        }
    }

    protected override void OnEnd()
    {
        foreach (GameObject e in activeEnemies)
        {
            if(e != null) Destroy(e);
        }
        activeEnemies.Clear();
        // Cleared so the next round does not start holding an old reference.
        draggedObject = null;
    }
}
