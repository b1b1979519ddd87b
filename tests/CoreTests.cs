/*
 * Checks three parts of the game on the engine host: the session tallies kept for the results
 * screen, a microgame's duration and its single end report, and the audio manager's music, delayed
 * transition sound and survival across a scene load. Play gathers the shared steps. EmptyScene
 * gives a bare scene with a camera tagged MainCamera, and Start builds and starts a microgame with
 * a list collecting its results. Frames advances the engine by whole frames, and Call reaches
 * private methods by reflection. Tests that need a scene build their own first.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Shared steps for the tests: the engine is one static world, so the tests run one at a time.
static class Play
{
    /// <summary>
    /// Each step hands the engine one Player.FrameTime, so the timing tests below count in whole
    /// frames.
    /// </summary>
    public static void Frames(int count) { for (int i = 0; i < count; i++) EngineHost.Step(Player.FrameTime); }

    // An empty scene with the main camera, as a microgame is played under GameScene's camera.
    public static Player EmptyScene()
    {
        var player = new Player(null);
        // Tagging it MainCamera lets code that finds the main camera by tag pick up this one.
        var cam = Scenes.Obj("Main Camera", null, new Vector3(0f, 0f, -10f), typeof(Camera));
        cam.tag = "MainCamera";
        return player;
    }

    // Instantiates, preloads and starts a microgame prefab as GameManager does.
    public static T Start<T>(T prefab, MicrogameBase.DifficultyTier tier, List<bool> results, float speed = 1f) where T : MicrogameBase
    {
        // Each microgame is placed at the origin with no rotation, under a newly made "Microgames"
        // object.
        var game = Object.Instantiate(prefab, Vector3.zero, Quaternion.identity, Scenes.Obj("Microgames", null).transform);
        game.PreloadForTransition();
        // The list is subscribed before StartMicrogame runs, so a result raised from the start
        // onward lands in it, and the tests count reports by its length.
        game.OnGameEnd += results.Add;
        game.StartMicrogame(tier, speed);
        return game;
    }

    // Calls a private method of a script, for the rules the game loop rests on.
    public static object Call(object target, string method, params object[] args) =>
        target.GetType().GetMethod(method, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public).Invoke(target, args);
}

public class GameSessionDataTests
{
    [Fact]
    public void SavesTalliesAndFormatsPlayTime()
    {
        // Arguments go as wins, seconds played, chaos, tier, attempts: the 7 becomes
        // successfulGames and the trailing 9 totalAttempts.
        GameSessionData.SaveSession(7, 125.6f, 1.35f, MicrogameBase.DifficultyTier.Grind, 9);
        Assert.Equal((7, 9, 1.35f, "Grind"), (GameSessionData.successfulGames, GameSessionData.totalAttempts, GameSessionData.chaosFactor, GameSessionData.finalTierName));
        // 125.6 seconds shows as 02:06, not 02:05, so the fraction of a second is not simply
        // dropped.
        Assert.Equal("02:06", GameSessionData.GetTimePlayedString());
        GameSessionData.SaveSession(0, 3700f, 1f, MicrogameBase.DifficultyTier.Crunch, 1);
        // 3700 seconds is 61 minutes 40 seconds, and the minutes keep counting past 60 instead of
        // rolling into hours.
        Assert.Equal("61:40", GameSessionData.GetTimePlayedString());
        GameSessionData.Clear();
        // Clear brings the counts back to zero, the time to 00:00 and the tier name to Flow.
        Assert.Equal((0, 0, "00:00", "Flow"), (GameSessionData.successfulGames, GameSessionData.totalAttempts, GameSessionData.GetTimePlayedString(), GameSessionData.finalTierName));
    }
}

public class MicrogameBaseTests
{
    [Fact]
    public void DurationFollowsWinConditionAndSpeed()
    {
        Play.EmptyScene();
        var results = new List<bool>();
        // At speed 1.5 SpamThyCode's total time is 3.2 seconds, and the remaining time equals the
        // total while no frame has run since the start.
        var spam = Play.Start(Microgames.SpamThyCode(), MicrogameBase.DifficultyTier.Flow, results, 1.5f);
        Assert.Equal(3.2f, spam.GetTotalTime(), 3);
        Assert.Equal(3.2f, spam.GetTimeRemaining(), 3);
        var pizza = Play.Start(Microgames.PizzaDef(), MicrogameBase.DifficultyTier.Flow, results);
        // PizzaDef at the default speed of 1 lasts 7.5 seconds.
        Assert.Equal(7.5f, pizza.GetTotalTime(), 3);
    }

    [Fact]
    public void TimeoutLosesATaskAndTheResultIsReportedOnce()
    {
        var player = Play.EmptyScene();
        var results = new List<bool>();
        var spam = Play.Start(Microgames.SpamThyCode(), MicrogameBase.DifficultyTier.Flow, results);
        // After 287 frames the game has not ended, and two more frames are enough for the timeout
        // to report a loss.
        Play.Frames(287);
        Assert.Empty(results);
        Play.Frames(2);
        Assert.Equal(new[] { false }, results);
        // Letters typed after the timeout must not add a second result.
        player.Type("abcdefghijklmnop");
        Assert.Equal(new[] { false }, results);
    }

}

public class AudioManagerTests
{
    /// <summary>
    /// Player.Find gives null for a missing object, so this throws if the named object does not
    /// exist.
    /// </summary>
    static AudioSource Source(string name) => Player.Find(name).GetComponent<AudioSource>();

    [Fact]
    public void PlaysMenuAndTierMusicAndOneManagerLivesOn()
    {
        var player = new Player();
        var music = Source("Music");
        // Menu music is already looping once the player is created.
        Assert.Equal(("MenuMusic", true, true), (music.clip.name, music.loop, music.isPlaying));
        player.Wait(1f);
        // Asking for menu music again without the restart flag keeps the track's position, about
        // one second in after the wait above.
        AudioManager.Instance.PlayMenuMusic(null, false);
        Assert.True(music.time > 0.9f);
        AudioManager.Instance.PlayMenuMusic(null, true);
        Assert.Equal(0f, music.time);
        // Switching tier swaps the clip on the same music source and keeps it playing.
        AudioManager.Instance.SwitchToTier(MicrogameBase.DifficultyTier.Crunch);
        Assert.Equal(("CrunchMusic", true), (music.clip.name, music.isPlaying));

        // After loading MainMenu only one root carries an AudioManager, and the source fetched
        // before the load plays MenuMusic again.
        UnityEngine.SceneManagement.SceneManager.LoadScene("MainMenu");
        player.Wait(0.1f);
        Assert.Single(EngineHost.Roots(), r => r.GetComponent<AudioManager>() != null);
        Assert.Equal("MenuMusic", music.clip.name);
    }

    [Fact]
    public void TransitionSoundPlaysAfterItsDelay()
    {
        var player = new Player();
        var sfx = Source("SFX");
        // A one-second clip, so the one-shot object can be checked gone just after the clip ends.
        var clip = Scenes.Clip("Whoosh", 1f);
        player.Wait(1f);
        // The clip reaches the SFX source only when the 0.5 s delay is over: it is not playing at
        // 0.4 s and is playing by 0.6 s.
        AudioManager.Instance.PlayTransitionSFX(new List<AudioClip> { clip }, 0.5f, false, Vector3.zero);
        player.Wait(0.4f);
        Assert.False(sfx.isPlaying && sfx.clip == clip);
        player.Wait(0.2f);
        Assert.True(sfx.isPlaying && sfx.clip == clip);

        // With the positional flag and no delay, the clip plays on a separate "One shot audio"
        // object at the given point, which must be gone 1.1 s later.
        AudioManager.Instance.PlayTransitionSFX(new List<AudioClip> { clip }, 0f, true, new Vector3(2f, 3f, 0f));
        var oneShot = Player.Find("One shot audio");
        Assert.Equal(new Vector3(2f, 3f, 0f), oneShot.transform.position);
        Assert.Equal(clip, oneShot.GetComponent<AudioSource>().clip);
        player.Wait(1.1f);
        Assert.Null(Player.Find("One shot audio"));
    }
}
