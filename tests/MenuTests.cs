/*
 * Drives the main menu, game-over screen and in-game HUD through a Player that loads a scene,
 * advances simulated time with Wait and clicks buttons by object name, then checks which named
 * objects exist. Waits add up, so each check tests the state at the sum of all earlier waits, and
 * lengthening one Wait moves every later check. A new Player reloads its scene, which is how the
 * game-over test tries both buttons against one saved session.
 */
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class MainMenuTests
{
    [Fact]
    public void StartLoadsGameSceneAfterTheEndTransitionAndBlockScreen()
    {
        var p = new Player();
        p.Wait(0.6f);
        p.Click("StartButton");
        // The click spawns the end transition at once; 1.2 s later it is gone and the block screen
        // has not appeared yet.
        Assert.NotNull(Player.Find("EndTransition(Clone)"));
        p.Wait(1.2f);
        Assert.Null(Player.Find("EndTransition(Clone)"));
        Assert.Null(Player.Find("BlockScreen(Clone)"));
        // By 1.9 s after the click the block screen covers the menu while GameManager is still
        // absent, and by 2.9 s GameManager exists, so the game scene loads inside that one-second
        // window.
        p.Wait(0.7f);
        Assert.NotNull(Player.Find("BlockScreen(Clone)"));
        Assert.Null(Player.Find("GameManager"));
        p.Wait(1f);
        Assert.NotNull(Player.Find("GameManager"));
    }

    [Fact]
    public void PanelsOpenBehindAMidTransitionAndReturnBringsTheMenuBack()
    {
        var p = new Player();
        p.Wait(0.6f);
        // Both panels share one Player, so the second pass also proves the menu works again after
        // a return.
        foreach (var (button, panel) in new[] { ("HowToPlayButton", "HowToPlayPanel"), ("CreditsButton", "CreditsPanel") })
        {
            p.Click(button);
            // The mid transition appears on the click while the panel is still hidden; within 0.6
            // s the panel and ReturnButton have replaced StartButton.
            Assert.NotNull(Player.Find("MidTransition(Clone)"));
            Assert.Null(Player.Find(panel));
            p.Wait(0.6f);
            Assert.NotNull(Player.Find(panel));
            Assert.NotNull(Player.Find("ReturnButton"));
            Assert.Null(Player.Find("StartButton"));
            p.Wait(0.5f);
            p.Click("ReturnButton");
            p.Wait(0.8f);
            Assert.Null(Player.Find(panel));
            Assert.Null(Player.Find("ReturnButton"));
            Assert.NotNull(Player.Find("StartButton"));
        }
    }

    [Fact]
    public void FiveQuickSecretPressesQuitButSlowPressesDecay()
    {
        var p = new Player();
        p.Wait(0.6f);
        // Six presses 4.5 s apart: each press scales the button to 1.3, but the count decays
        // between presses, so even six of them never quit and the scale settles back to one.
        for (int i = 0; i < 6; i++)
        {
            p.Click("SecretButton");
            Assert.Equal(new Vector3(1.3f, 1.3f, 1.3f), Player.Find("SecretButton").transform.localScale);
            p.Wait(4.5f);
        }
        Assert.False(p.Quit);
        Assert.Equal(Vector3.one, Player.Find("SecretButton").transform.localScale);

        // Five presses in one step start the secret transition; the block screen is up by 2.2 s,
        // but Quit is only set somewhere between 2.2 and 5.2 s.
        for (int i = 0; i < 5; i++) p.Click("SecretButton");
        Assert.NotNull(Player.Find("SecretTransition(Clone)"));
        p.Wait(2.2f);
        Assert.NotNull(Player.Find("BlockScreen(Clone)"));
        Assert.False(p.Quit);
        p.Wait(3f);
        Assert.True(p.Quit);
    }
}

public class GameOverTests
{
    /// <summary>
    /// A missing object throws here instead of failing an assertion.
    /// </summary>
    static string Text(string name) => Player.Find(name).GetComponent<TextMeshProUGUI>().text;

    [Fact]
    public void ResultsShowTheSavedTalliesAndTheButtonsLoadTheirScenes()
    {
        // The saved values surface as "4 / 6" games won, 95 seconds as 01:35 (one minute and 35
        // seconds), chaos 1.2 with two decimals as 1.20, and Grind as the only badge shown.
        GameSessionData.SaveSession(4, 95f, 1.2f, MicrogameBase.DifficultyTier.Grind, 6);
        var p = new Player("GameOverScene");
        Assert.Equal("Games Won: 4 / 6", Text("FinalScoreText"));
        Assert.Equal("Time Played: 01:35", Text("TotalTimeText"));
        Assert.Equal("Chaos: 1.20", Text("ChaosText"));
        Assert.NotNull(Player.Find("GrindBadge(Clone)"));
        Assert.Null(Player.Find("FlowBadge(Clone)"));
        p.Wait(0.6f);
        p.Click("RestartButton");
        p.Wait(3f);
        Assert.NotNull(Player.Find("GameManager"));

        p = new Player("GameOverScene");
        p.Wait(0.6f);
        p.Click("MainMenuButton");
        p.Wait(3f);
        Assert.NotNull(Player.Find("MainMenuManager"));
    }
}

public class HudTests
{
    static GameManager Manager() => Player.Find("GameManager").GetComponent<GameManager>();

    [Fact]
    public void HudShowsPassionGamesWonAndTierAsGameManagerReportsThem()
    {
        new Player("GameScene");
        var gm = Manager();
        Assert.Equal("Games Won: " + gm.GetSuccessfulMicrogamesCount(), Player.Find("GamesWonText").GetComponent<TextMeshProUGUI>().text);
        Assert.NotNull(Player.Find("FlowTier"));
        Assert.Null(Player.Find("GrindTier"));
        gm.RemovePassion(1);
        // icons is a lazy query, so enumerating it again after AddPassion reads the sprites
        // afresh; with three icons, removing one passion empties the last icon first.
        var icons = Enumerable.Range(1, 3).Select(i => Player.Find("PassionIcon" + i).GetComponent<Image>().sprite.name);
        Assert.Equal(new[] { "PassionFull", "PassionFull", "PassionEmpty" }, icons);
        gm.AddPassion(1);
        Assert.Equal(new[] { "PassionFull", "PassionFull", "PassionFull" }, icons);
        gm.SetTier(MicrogameBase.DifficultyTier.Crunch);
        Assert.NotNull(Player.Find("CrunchTier"));
        Assert.Null(Player.Find("FlowTier"));
    }

    [Fact]
    public void TierIconSwapsItsSpriteWhenNoTierObjectsAreSet()
    {
        Play.EmptyScene();
        // A bare UIManager with only tierIcon and tierSprites set and no tier objects: UpdateHUD
        // must pick the sprite by tier, and Grind is the second entry.
        var ui = Scenes.Obj("UIManager", null).AddComponent<UIManager>();
        var icon = Scenes.Obj("TierIcon", null, typeof(Image)).GetComponent<Image>();
        var sprites = new[] { Scenes.Blank("Flow"), Scenes.Blank("Grind"), Scenes.Blank("Crunch") };
        ui.Set("tierIcon", icon).Set("tierSprites", sprites);
        Play.Frames(1);
        ui.UpdateHUD(3, 0, 0, MicrogameBase.DifficultyTier.Grind);
        Assert.Equal("Grind", icon.sprite.name);
    }

    [Fact]
    public void BreatherFadesItsMaskInToTheTargetOpacity()
    {
        var p = new Player("GameScene");
        var breather = Object.Instantiate((GameObject)Manager().Get("breatherPanelPrefab"));
        var mask = breather.transform.Find("FragMask").GetComponent<Image>();
        // The mask starts transparent and ends at 0.45; the 0.2 to 0.25 range at 1.5 s fits a
        // steady fade that reaches 0.45 at about 3 s, which gives 0.225 at that point.
        Assert.InRange(mask.color.a, 0f, 0.01f);
        p.Wait(1.5f);
        Assert.InRange(mask.color.a, 0.2f, 0.25f);
        p.Wait(1.6f);
        Assert.Equal(0.45f, mask.color.a, 3);
    }

    [Fact]
    public void BarTimerNarrowsAndChangesBandAndTextTimerCountsSeconds()
    {
        var p = new Player("GameScene");
        // Stopping the manager's coroutines leaves only the microgame started here running against
        // the timer.
        Manager().StopAllCoroutines();
        var ui = Player.Find("UIManager").GetComponent<UIManager>();
        var game = Play.Start(Microgames.SpamThyCode(), MicrogameBase.DifficultyTier.Flow, new List<bool>());
        ui.StartTrackingTimer(game, UIManager.TimerDisplayMode.FancyBar);
        var fill = Player.Find("TimerFill").GetComponent<Image>();
        // The bar starts 400 wide and green. With the 5 s duration the text timer shows, 1.8 s
        // leaves 400 × 3.2 / 5 = 256 (yellow) and 4.2 s leaves 400 × 0.8 / 5 = 64 (red), each
        // inside its asserted range.
        Assert.Equal((400f, Color.green.ToString()), (fill.rectTransform.sizeDelta.x, fill.color.ToString()));
        p.Wait(1.8f);
        Assert.InRange(fill.rectTransform.sizeDelta.x, 250f, 275f);
        Assert.Equal(Color.yellow.ToString(), fill.color.ToString());
        p.Wait(2.4f);
        Assert.InRange(fill.rectTransform.sizeDelta.x, 50f, 75f);
        Assert.Equal(Color.red.ToString(), fill.color.ToString());

        game = Play.Start(Microgames.SpamThyCode(), MicrogameBase.DifficultyTier.Flow, new List<bool>());
        ui.StartTrackingTimer(game, UIManager.TimerDisplayMode.SimpleText);
        var text = Player.Find("Time").GetComponent<TextMeshProUGUI>();
        Assert.Equal("5s", text.text);
        p.Wait(1f);
        Assert.Equal("4s", text.text);
    }
}
