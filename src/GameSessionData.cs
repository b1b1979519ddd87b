/*
 * Static store that keeps a finished session's results across scene loads. SaveSession overwrites
 * all five values at once, the game-over screen reads them, and Clear resets them to the same
 * defaults as the initializers.
 */
using UnityEngine;

public static class GameSessionData
{
    // Properties for final tallies
    public static int successfulGames { get; private set; } = 0;

    public static int totalAttempts { get; private set; } = 0;

    public static float totalSeconds { get; private set; } = 0f;

    public static float chaosFactor { get; private set; } = 1f;

    public static string finalTierName { get; private set; } = "Flow";

    // Save session (store final tallies)
    public static void SaveSession(int successfulGamesCount, float sessionSeconds, float globalChaos, MicrogameBase.DifficultyTier tier, int attempts)
    {
        successfulGames = successfulGamesCount;
        totalSeconds = sessionSeconds;
        chaosFactor = globalChaos;
        finalTierName = TierToString(tier);
        totalAttempts = attempts;
    }

    /// <summary>
    /// Any tier value outside the three named cases maps to "Flow", the same as the default name.
    /// </summary>
    private static string TierToString(MicrogameBase.DifficultyTier tier)
    {
        switch (tier)
        {
            case MicrogameBase.DifficultyTier.Flow: return "Flow";
            case MicrogameBase.DifficultyTier.Grind: return "Grind";
            case MicrogameBase.DifficultyTier.Crunch: return "Crunch";
            default: return "Flow";
        }
    }

    public static string GetTimePlayedString()
    {
        // The time is rounded to whole seconds and split into minutes and seconds, so 125.6
        // becomes 126 and shows as "02:06". Minutes are not capped, so 3700 s shows as "61:40".
        int total = Mathf.RoundToInt(totalSeconds);
        int minutes = total / 60;
        int seconds = total % 60;
        return $"{minutes:00}:{seconds:00}";
    }

    public static void Clear()
    {
        successfulGames = 0;
        totalAttempts = 0;
        totalSeconds = 0f;
        chaosFactor = 1f;
        finalTierName = "Flow";
    }
}
