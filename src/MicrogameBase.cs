/*
 * Runs a timed microgame whose rules live in a subclass. StartMicrogame begins a run: it derives
 * the total duration from baseDuration, the win-condition multiplier and a speed modifier, sets
 * the countdown, marks the game active and calls OnStart. While active, Update counts down, calls
 * OnUpdate each frame and ends the game on timeout. EndGame calls OnEnd and raises OnGameEnd with
 * the result, and the isGameActive flag lets this happen only once per run.
 */
using UnityEngine;

public abstract class MicrogameBase : MonoBehaviour
{
    /// <summary>
    /// Stored and passed to OnStart; nothing here branches on its value.
    /// </summary>
    public enum DifficultyTier { Flow, Grind, Crunch }

    [Header("Configuration")]
    [Tooltip("How long this microgame lasts (in seconds) at 1.0x speed).")]
    [SerializeField] protected float baseDuration = 6f;

    [Tooltip("The instruction object prefab (appears when instruction shows).")]
    [SerializeField] protected GameObject instructionObject;

    [Header("Instruction (per-microgame)")]
    [Tooltip("Time (seconds) from when microgame appears until the instruction is shown.")]
    [SerializeField] protected float timeToShowInstruction = 0.2f;

    [Tooltip("How long the instruction overlay displays (seconds).")]
    [SerializeField] protected float instructionDuration = 2f;

    [Header("End behaviour (per-microgame)")]
    [Tooltip("Time (seconds) from microgame end until a Transition begins.")]
    [SerializeField] protected float timeToTransition = 0.6f;

    [Tooltip("Time (seconds) from microgame end until the microgame is destroyed.")]
    [SerializeField] protected float microgameEndDuration = 1.2f;

    [Tooltip("If true, instantiate win/lose end panels as children of the microgame (so they are destroyed with it).")]
    [SerializeField] protected bool endPanelsSpawnInsideMicrogame = true;

    [Header("End Panels")]
    [Tooltip("Panel prefab shown when the player WINS this microgame.")]
    [SerializeField] protected GameObject winEndPanel;

    [Tooltip("Panel prefab shown when the player LOSES this microgame.")]
    [SerializeField] protected GameObject loseEndPanel;

    [Header("Duration multipliers (per-win-condition)")]
    [Tooltip("Multiplier applied to baseDuration for objective (CompleteTask) microgames. <1 shortens time.")]
    [SerializeField] protected float objectiveDurationMultiplier = 0.8f;

    [Tooltip("Multiplier applied to baseDuration for survive (SurviveTimer) microgames. >1 lengthens time.")]
    [SerializeField] protected float surviveDurationMultiplier = 1.25f;

    // Runtime
    protected float timeRemaining;
    protected bool isGameActive;
    protected DifficultyTier currentTier;

    // Actual total duration we will use for the microgame run (set in StartMicrogame)
    protected float computedTotalDuration = 0f;

    /// <summary>
    /// Decides both the duration multiplier and the timeout outcome: CompleteTask wins only through
    /// ReportWin, while SurviveTimer wins when time runs out.
    /// </summary>
    public enum WinCondition { CompleteTask, SurviveTimer }
    [SerializeField] protected WinCondition winCondition;

    public delegate void GameResultHandler(bool success);
    public event GameResultHandler OnGameEnd;

    protected float activeSpeedModifier = 1f;

    protected abstract void OnStart(DifficultyTier tier);
    protected abstract void OnUpdate();
    protected abstract void OnEnd();

    public virtual void PreloadForTransition() { }

    public float GetTimeToShowInstruction() => Mathf.Max(0f, timeToShowInstruction);
    public float GetInstructionDuration() => Mathf.Max(0f, instructionDuration);
    public float GetTimeToTransition() => Mathf.Max(0f, timeToTransition);
    public float GetMicrogameEndDuration() => Mathf.Max(0f, microgameEndDuration);
    public bool ShouldSpawnEndPanelsInsideMicrogame() => endPanelsSpawnInsideMicrogame;
    public GameObject GetInstructionObject() => instructionObject;
    public GameObject GetEndPanelPrefab(bool success) => success ? winEndPanel : loseEndPanel;

    /// <summary>
    /// Total duration of this microgame instance (seconds) — accounts for win condition multipliers
    /// and speed, so it matches the time remaining at the start.
    /// </summary>
    public float GetTotalTime() => Mathf.Max(0.01f, computedTotalDuration / GetActiveSpeedModifier());

    /// <summary>
    /// Returns the currently active speed modifier (tier modifier).
    /// </summary>
    public float GetActiveSpeedModifier() => Mathf.Max(0.0001f, activeSpeedModifier);

    public void StartMicrogame(DifficultyTier tier, float speedModifier)
    {
        currentTier = tier;

        // Floored so the division below cannot hit zero or flip sign on zero or negative input.
        activeSpeedModifier = Mathf.Max(0.0001f, speedModifier);

        float winMul = 1f;
        if (winCondition == WinCondition.CompleteTask) winMul = Mathf.Max(0.0001f, objectiveDurationMultiplier);
        else winMul = Mathf.Max(0.0001f, surviveDurationMultiplier);

        // Example: baseDuration 6 with CompleteTask and multiplier 0.8 gives 4.8 s, and
        // SurviveTimer with 1.25 gives 7.5 s; the 0.01 floor keeps it positive.
        computedTotalDuration = Mathf.Max(0.01f, baseDuration * winMul);

        // Real time left is total divided by speed: 4.8 s at 1.5x speed gives 3.2 s, as does
        // GetTotalTime.
        timeRemaining = computedTotalDuration / activeSpeedModifier;

        // Set before OnStart, so a subclass that reports a result inside OnStart already ends the
        // run.
        isGameActive = true;

        OnStart(tier);
    }

    protected virtual void Update()
    {
        if (!isGameActive) return;

        // Counts down in real seconds, because the speed modifier was already applied when
        // timeRemaining was set.
        timeRemaining -= Time.deltaTime;

        // OnUpdate runs before the timeout check, so a result reported in the final frame wins,
        // and the timeout's EndGame call is then ignored.
        OnUpdate();

        if (timeRemaining <= 0f)
            HandleTimeout();
    }

    private void HandleTimeout()
    {
        bool success = (winCondition == WinCondition.SurviveTimer);
        EndGame(success);
    }

    protected void ReportWin()
    {
        // Ignored for SurviveTimer, whose only win is reaching the timeout; ReportLoss ends either
        // kind.
        if (winCondition == WinCondition.CompleteTask)
            EndGame(true);
    }

    protected void ReportLoss()
    {
        EndGame(false);
    }

    private void EndGame(bool success)
    {
        // Only the first of timeout, ReportWin or ReportLoss gets past this guard to call OnEnd
        // and fire OnGameEnd.
        if (!isGameActive) return;
        isGameActive = false;
        OnEnd();
        OnGameEnd?.Invoke(success);
    }

    /// <summary>
    /// Clamped because the last frame's subtraction can push timeRemaining below zero.
    /// </summary>
    public float GetTimeRemaining() => Mathf.Max(0f, timeRemaining);
    public float GetBaseDuration() => baseDuration;
}
