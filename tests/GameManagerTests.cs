/*
 * Drives GameScene's GameManager through its private rules by reflection: endless selection, the
 * FinishAllMicrogames mode, tier thresholds and the chaos cap, passion bounds, the shop trigger
 * and timeout, and the fallback duration for overlapping transitions. Most tests halt the
 * manager's coroutines and call one method at a time, reading and writing its fields with Get and
 * Set. Two tests let the loop run frame by frame instead and watch which microgames come up and
 * when the shop or game over appears.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;
using Tier = MicrogameBase.DifficultyTier;

// The rules the game loop rests on, on GameScene's GameManager with its loop stopped.
public class GameManagerRulesTests
{
    /// <summary>
    /// StopAllCoroutines halts what the scene started on the manager, so only the test's own calls
    /// change its state between checks.
    /// </summary>
    static (Player, GameManager) Scene()
    {
        var p = new Player("GameScene");
        var gm = Player.Find("GameManager").GetComponent<GameManager>();
        gm.StopAllCoroutines();
        return (p, gm);
    }

    [Fact]
    public void EndlessSelectionNeverRepeatsWithinTheBuffer()
    {
        var (_, gm) = Scene();
        // The selection lists are set up before SelectNextMicrogame is first called.
        Play.Call(gm, "InitializeSelectionLists");
        var picks = Enumerable.Range(0, 60).Select(_ => (MicrogameBase)Play.Call(gm, "SelectNextMicrogame")).ToList();
        // Each pick is checked against the two before it, for example picks[5] against picks[3]
        // and picks[4].
        for (int i = 2; i < picks.Count; i++)
            Assert.DoesNotContain(picks[i], picks.Skip(i - 2).Take(2));
        // Over 60 picks all six microgames come up.
        Assert.Equal(6, picks.Distinct().Count());
    }

    [Fact]
    public void FinishAllMicrogamesPlaysTheListInOrderAndEndsWhenItRunsOut()
    {
        var p = new Player(null);
        // The scene is loaded by hand so that the mode and the two-game list are set before any
        // frame runs.
        EngineHost.LoadScene("GameScene");
        var gm = Player.Find("GameManager").GetComponent<GameManager>();
        gm.Set("gameMode", GameManager.GameMode.FinishAllMicrogames)
          .Set("availableMicrogames", new List<MicrogameBase> { Microgames.SpamThyCode(), Microgames.FixBugs() });
        var seen = new List<string>();
        for (int i = 0; i < 60 * 40 && Player.Find("GameOverManager") == null; i++)
        {
            p.Frame();
            var current = (MicrogameBase)gm.Get("currentMicrogameInstance");
            // A name is added only when it differs from the last one, so a microgame that stays
            // current for many frames is counted once.
            if (current != null && (seen.Count == 0 || seen.Last() != current.name)) seen.Add(current.name);
        }
        // Both games are played once, in list order, and the run then ends with two attempts in
        // total.
        Assert.Equal(new[] { "Microgame_SpamThyCode(Clone)", "Microgame_FixBugs(Clone)" }, seen);
        Assert.NotNull(Player.Find("GameOverManager"));
        Assert.Equal(2, GameSessionData.totalAttempts);
    }

    [Fact]
    public void TierFollowsWinsAndChaosGrowsToItsMaximum()
    {
        var (_, gm) = Scene();
        // Thresholds as checked: 4 wins is Flow, 5 to 9 is Grind, 10 is Crunch, and a count back
        // at 0 drops to Flow again.
        foreach (var (wins, tier) in new[] { (4, Tier.Flow), (5, Tier.Grind), (9, Tier.Grind), (10, Tier.Crunch), (0, Tier.Flow) })
        {
            gm.Set("successfulMicrogamesCount", wins);
            Play.Call(gm, "UpdateTierFromSuccessfulCount", false);
            Assert.Equal(tier, gm.GetCurrentTier());
        }
        Play.Call(gm, "UpdateChaosOnSuccess");
        // One success raises chaos from 1 by 0.05 to 1.05.
        Assert.Equal(1.05f, gm.GetChaosFactor(), 4);
        // Thirty more would reach 1 + 0.05 × 31 = 2.55, but chaos stops at 2.
        for (int i = 0; i < 30; i++) Play.Call(gm, "UpdateChaosOnSuccess");
        Assert.Equal(2f, gm.GetChaosFactor());
    }

    [Fact]
    public void PassionStaysWithinZeroAndItsMaximum()
    {
        var (_, gm) = Scene();
        // Adding 5 passion stops at the maximum of 3.
        gm.AddPassion(5);
        Assert.Equal(3, gm.Get("currentPassion"));
        // Removing more than is left stops at 0, and reaching 0 stops the game running.
        gm.RemovePassion(5);
        Assert.Equal((0, false), (gm.Get("currentPassion"), gm.Get("isGameRunning")));
    }

    [Fact]
    public void ShopOpensOnItsMultiplesOnceAndClosesOnSignalOrTime()
    {
        var (p, gm) = Scene();
        gm.Set("successfulMicrogamesCount", 4);
        // A count of 4 wins does not open the shop, and a count of 5 does.
        Assert.False((bool)Play.Call(gm, "CheckForShopTrigger"));
        gm.Set("successfulMicrogamesCount", 5);
        Assert.True((bool)Play.Call(gm, "CheckForShopTrigger"));
        // With lastWasShop set, the same count no longer opens the shop, so it is not offered
        // twice in a row.
        gm.Set("lastWasShop", true);
        Assert.False((bool)Play.Call(gm, "CheckForShopTrigger"));

        // RunShopState is started here by hand because the loop that would start it is halted.
        gm.StartCoroutine((IEnumerator)Play.Call(gm, "RunShopState"));
        p.Wait(1f);
        Assert.NotNull(Player.Find("ShopPanel"));
        // The close button ends the state, and the panel is gone after one more frame.
        p.Click("CloseShopButton");
        p.Frame();
        Assert.Null(Player.Find("ShopPanel"));

        gm.StartCoroutine((IEnumerator)Play.Call(gm, "RunShopState"));
        // Left alone, the panel is still up at 4.9 s and gone by 5.1 s.
        p.Wait(4.9f);
        Assert.NotNull(Player.Find("ShopPanel"));
        p.Wait(0.2f);
        Assert.Null(Player.Find("ShopPanel"));
    }

    [Fact]
    public void ALossAfterTheShopDoesNotOpenItAgain()
    {
        // Seed 5 fixes which microgames come up, so this run plays out the same every time.
        Random.InitState(5);
        var p = new Player("GameScene");
        var gm = Player.Find("GameManager").GetComponent<GameManager>();
        gm.Set("successfulMicrogamesCount", 5);
        int opened = 0;
        // Over 60 * 25 frames the shop is closed each time it shows, and it must show once only:
        // the later games leave the count at 5 and must not open it again.
        for (int i = 0; i < 60 * 25; i++)
        {
            p.Frame();
            if (Player.Find("ShopPanel") == null) continue;
            opened++;
            p.Click("CloseShopButton");
        }
        Assert.Equal(1, opened);
        Assert.True((int)gm.Get("totalMicrogameAttempts") >= 2);
        Assert.Equal(5, gm.GetSuccessfulMicrogamesCount());
    }

    [Fact]
    public void ATransitionAskedForWhileOneIsActiveGetsTheFallback()
    {
        Scene();
        var ui = Player.Find("UIManager").GetComponent<UIManager>();
        // Clearing first means no transition is marked active when the checks begin.
        ui.HideActiveTransitionAndClearFlag();
        // With none active, the random transition is shown and returns 0.75 rather than the 0.25
        // fallback.
        Assert.Equal(0.75f, ui.ShowRandomTransitionAndGetDuration(0.25f));
        // While it is active, the end and secret transitions return the 0.25 fallback and spawn
        // nothing, as the null check on EndTransition(Clone) confirms.
        Assert.Equal(0.25f, ui.ShowRandomEndTransitionAndGetDuration(0.25f));
        Assert.Equal(0.25f, ui.ShowSecretTransitionAndGetDuration(0.25f));
        Assert.Null(Player.Find("EndTransition(Clone)"));
        ui.HideActiveTransitionAndClearFlag();
        // Once cleared, the end transition is shown and also returns 0.75.
        Assert.Equal(0.75f, ui.ShowRandomEndTransitionAndGetDuration(0.25f));
    }
}
