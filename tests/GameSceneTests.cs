/*
 * Plays GameScene from its start and follows one whole run, then checks three smaller behaviours:
 * KeyTuning's note spawning per lane, the tier-up visuals at 5 and 10 wins, and SimpleTimerText's
 * refresh. In the full run only SpamThyCode is ever won, so the score text, the chaos factor and
 * the saved session can all be predicted from the win count. The smaller tests use an empty scene
 * or halt the GameManager's coroutines, then call its methods or the UI directly.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using Xunit;
using Tier = MicrogameBase.DifficultyTier;

public class GameSceneTests
{
    // The whole scene from its start: SpamThyCode is won whenever it comes up, every other
    // microgame is left to be lost, until passion runs out.
    [Fact]
    public void LossesEndOnTheResultsScreenAndAWinRaisesGamesWonAndChaos()
    {
        // Seed 5 fixes the order of microgames, so the number of wins is the same on every run.
        Random.InitState(5);
        var p = new Player("GameScene");
        var gm = Player.Find("GameManager").GetComponent<GameManager>();
        int wins = 0;
        for (int frame = 0; frame < 60 * 120 && Player.Find("GameOverManager") == null; frame++)
        {
            var current = gm ? (MicrogameBase)gm.Get("currentMicrogameInstance") : null;
            if (current is Microgame_SpamThyCode && (bool)current.Get("isGameActive"))
            {
                // The 4 s wait after typing lets the win reach the score text and the chaos factor
                // before they are checked.
                p.Type("abcdefghijkl");
                p.Wait(4f);
                wins++;
                Assert.Equal($"Games Won: {wins}", Player.Find("GamesWonText").GetComponent<TextMeshProUGUI>().text);
                // Each win adds 0.05 chaos, so after 3 wins the factor is 1.15.
                Assert.Equal(1f + 0.05f * wins, gm.GetChaosFactor(), 4);
            }
            else p.Frame();
        }
        Assert.True(wins >= 1);
        Assert.NotNull(Player.Find("GameOverManager"));
        // The run ends after exactly three losses. With 2 wins the session saves 2 games won, 5
        // attempts and chaos 1.10.
        Assert.Equal((wins, wins + 3, 1f + 0.05f * wins), (GameSessionData.successfulGames, GameSessionData.totalAttempts, GameSessionData.chaosFactor));
    }
}

// The three places mended where a job stopped short.
public class MendTests
{
    [Fact]
    public void KeyTuningKeepsSpawningOnBothLanesAndSkipsALaneWhileItsNewestNoteIsClose()
    {
        // With a minimum distance of 1.2, each lane spawns 5 notes within 270 frames. With a
        // distance of 3, each lane spawns only 3.
        foreach (var (minDistance, spawnsPerLane) in new[] { (1.2f, 5), (3f, 3) })
        {
            var p = Play.EmptyScene();
            var prefab = Microgames.KeyTuning();
            // The distance is set on the prefab before it is instantiated.
            prefab.Set("minSpawnDistance", minDistance);
            var game = Play.Start(prefab, Tier.Flow, new List<bool>());
            var seen = new HashSet<object>();
            for (int i = 0; i < 270; i++)
            {
                p.Frame();
                // Notes are gathered into a set each frame, so one active over many frames counts
                // once and notes already removed still count.
                foreach (var note in (System.Collections.IEnumerable)game.Get("activeNotes")) seen.Add(note);
            }
            // Notes are grouped by the name of their lane, Top or Bottom.
            var lanes = seen.GroupBy(n => n.Get("lane").ToString()).ToDictionary(g => g.Key, g => g.Count());
            Assert.Equal(spawnsPerLane, lanes["Top"]);
            Assert.Equal(spawnsPerLane, lanes["Bottom"]);
        }
    }

    [Fact]
    public void TheFifthAndTenthWinsShowTheTierUpVisualsForTheirDurations()
    {
        var p = new Player("GameScene");
        var gm = Player.Find("GameManager").GetComponent<GameManager>();
        gm.StopAllCoroutines();
        foreach (var (wins, visual) in new[] { (5, "TierUp1To2(Clone)"), (10, "TierUp2To3(Clone)") })
        {
            Assert.Null(Player.Find(visual));
            gm.Set("successfulMicrogamesCount", wins);
            // Passing true asks for the tier-up visuals, and each must appear at once.
            Play.Call(gm, "UpdateTierFromSuccessfulCount", true);
            Assert.NotNull(Player.Find(visual));
            // Each visual is still up at 1.4 s and gone by 1.6 s, and the next pass checks that
            // its own visual is absent before starting.
            p.Wait(1.4f);
            Assert.NotNull(Player.Find(visual));
            p.Wait(0.2f);
            Assert.Null(Player.Find(visual));
        }
    }

    [Fact]
    public void SimpleTimerTextRefreshShowsTheCurrentSeconds()
    {
        var p = new Player("GameScene");
        Player.Find("GameManager").GetComponent<GameManager>().StopAllCoroutines();
        var ui = Player.Find("UIManager").GetComponent<UIManager>();
        var game = Play.Start(Microgames.SpamThyCode(), Tier.Flow, new List<bool>());
        // Tracking the SpamThyCode instance in SimpleText mode creates the TimerText object read
        // below.
        ui.StartTrackingTimer(game, UIManager.TimerDisplayMode.SimpleText);
        var timer = Player.Find("TimerText(Clone)").GetComponent<SimpleTimerText>();
        var text = timer.transform.Find("Time").GetComponent<TextMeshProUGUI>();
        p.Wait(1f);
        // Overwriting the text means the "4s" that follows can only have come from Refresh.
        text.text = "stale";
        timer.Refresh();
        Assert.Equal("4s", text.text);
        // Once the timer is stopped, Refresh leaves the text as it is.
        timer.StopTimer();
        text.text = "stale";
        timer.Refresh();
        Assert.Equal("stale", text.text);
    }
}
