/*
 * Plays each microgame by instantiating its prefab with Play.Start at a tier, passing a list that
 * receives one bool per finished game, and drives it with Player mouse, key and frame calls. A
 * one-element results list therefore checks that the game ended exactly once and whether it was
 * won. Fixed Random.InitState seeds make the cable and zone layouts repeat between runs.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;
using Tier = MicrogameBase.DifficultyTier;

// Each microgame through its GameScene prefab, started as GameManager starts it and played with
// the stand-in's mouse and keyboard.
public class MicrogameTests
{
    /// <summary>
    /// Only active direct children, in sibling order, whose names start with the prefix; objects a
    /// game deactivates drop out of the list.
    /// </summary>
    static List<Transform> Children(Component parent, string prefix) =>
        Enumerable.Range(0, parent.transform.childCount).Select(i => parent.transform.GetChild(i))
            .Where(c => c.gameObject.activeSelf && c.name.StartsWith(prefix)).ToList();

    static void Drag(Player p, Vector2 from, Vector2 to)
    {
        p.Mouse(from, true);
        p.Mouse(to, true);
        p.Mouse(to, false);
    }

    [Fact]
    public void FixBugsIsWonByClickingEveryBugAndLostOnTime()
    {
        var p = Play.EmptyScene();
        var results = new List<bool>();
        var game = Play.Start(Microgames.FixBugs(), Tier.Flow, results);
        Assert.Equal(3, Children(game, "Bug(Clone)").Count);
        // Each pass clicks the first remaining bug and releases; the ten-click cap ends the loop
        // if a bug survives its clicks, which leaves the results check to fail.
        for (int clicks = 0; Children(game, "Bug(Clone)").Count > 0 && clicks < 10; clicks++)
        {
            p.Mouse(Children(game, "Bug(Clone)")[0].position, true);
            p.Mouse(Vector2.zero, false);
        }
        Assert.Equal(new[] { true }, results);

        results.Clear();
        Play.Start(Microgames.FixBugs(), Tier.Flow, results);
        // Left alone, the bugs outlast the round and the game reports a single loss.
        p.Wait(5f);
        Assert.Equal(new[] { false }, results);
    }

    [Fact]
    public void PizzaDefIsLostWhenAnEnemyEatsAndWonByDraggingThemAway()
    {
        var p = Play.EmptyScene();
        var results = new List<bool>();
        Play.Start(Microgames.PizzaDef(), Tier.Flow, results);
        p.Wait(5f);
        Assert.Equal(new[] { false }, results);

        results.Clear();
        var game = Play.Start(Microgames.PizzaDef(), Tier.Flow, results);
        int dragged = 0;
        while (results.Count == 0)
        {
            // Only enemies within 6 units of the centre are dragged, each to (8.5, 4.8); when none
            // is that close, one frame passes instead.
            var near = Children(game, "Enemy(Clone)").FirstOrDefault(e => e.position.magnitude < 6f);
            if (near == null) { p.Frame(); continue; }
            Drag(p, near.position, new Vector2(8.5f, 4.8f));
            dragged++;
        }
        Assert.Equal(new[] { true }, results);
        // The win arrives only once time has run out, so surviving the round is the goal, and at
        // least two enemies had to be moved.
        Assert.True(dragged >= 2);
        Assert.True(game.GetTimeRemaining() <= 0f);
    }

    [Fact]
    public void SpamThyCodeIsWonAtItsCountAndCtrlVCountsNothing()
    {
        var p = Play.EmptyScene();
        var results = new List<bool>();
        var game = Play.Start(Microgames.SpamThyCode(), Tier.Flow, results);
        var count = game.transform.Find("CharCount").GetComponent<TextMeshProUGUI>();
        // "hello world" is 11 characters; Ctrl+V leaves the count at 11, and one more typed
        // character, the twelfth, wins at Flow.
        p.Type("hello world");
        Assert.Equal("11", count.text);
        p.Press(Key.LeftCtrl, Key.V);
        Assert.Equal("11", count.text);
        Assert.Empty(results);
        p.Type("x");
        Assert.Equal(new[] { true }, results);
    }

    [Fact]
    public void ConnectNodesIsWonWhenEachCableReachesItsPortAndAMissedDropReturns()
    {
        Random.InitState(3);
        var p = Play.EmptyScene();
        var results = new List<bool>();
        var game = Play.Start(Microgames.ConnectNodes(), Tier.Flow, results);
        var cables = Children(game, "Cable_").Where(c => c.name.EndsWith("(Clone)")).ToList();
        Assert.Equal(3, cables.Count);
        Vector3 spawn = cables[0].Find("CableHead").position;
        // A drop at the origin, away from every port, puts the head back exactly at its spawn
        // within 0.5 s.
        Drag(p, spawn, Vector2.zero);
        p.Wait(0.5f);
        Assert.Equal(spawn, cables[0].Find("CableHead").position);
        foreach (var cable in cables)
        {
            // Ports share the cable's suffix, and Single fails unless exactly one active port
            // matches.
            var port = Children(game, cable.name.Replace("Cable_", "Port_")).Single();
            Drag(p, cable.Find("CableHead").position, port.position);
        }
        Assert.Equal(new[] { true }, results);
    }

    [Fact]
    public void ConnectNodesPairsOnlyWhatBothSidesCanPlaceAndNeedsNoStickerColours()
    {
        Random.InitState(3);
        var p = Play.EmptyScene();
        var prefab = Microgames.ConnectNodes();
        ((List<Transform>)prefab.Get("portSpawnPoints")).RemoveRange(3, 3);
        ((List<GameObject>)prefab.Get("portPrefabs")).RemoveAt(5);
        ((List<Color>)prefab.Get("stickerColors")).Clear();
        // After trimming to the first three spawn points, removing the port prefab at index 5 and
        // clearing the sticker colours, a Crunch start must still give three cables with exactly
        // one matching port each.
        var results = new List<bool>();
        var game = Play.Start(prefab, Tier.Crunch, results);
        var cables = Children(game, "Cable_").Where(c => c.name.EndsWith("(Clone)")).ToList();
        Assert.Equal(3, cables.Count);
        foreach (var cable in cables)
            Drag(p, cable.Find("CableHead").position, Children(game, cable.name.Replace("Cable_", "Port_")).Single().position);
        Assert.Equal(new[] { true }, results);
    }

    [Fact]
    public void ACableReleasedFromItsPortIsDrawnBackToItsSpawn()
    {
        Random.InitState(3);
        var p = Play.EmptyScene();
        var game = Play.Start(Microgames.ConnectNodes(), Tier.Flow, new List<bool>());
        var cable = Children(game, "Cable_").First(c => c.name.EndsWith("(Clone)"));
        Vector3 spawn = cable.Find("CableHead").position;
        Drag(p, spawn, Children(game, cable.name.Replace("Cable_", "Port_")).Single().position);
        var vis = cable.GetComponent<CableVisualController>();
        // Releasing a connected cable draws its displayed head back to the spawn within 0.5 s.
        vis.ReleaseAndReturnToSpawn();
        p.Wait(0.5f);
        Assert.Equal(spawn, vis.Get("displayedHeadPos"));
    }

    [Fact]
    public void FocusUpZonesStayInsideTheGauge()
    {
        Random.InitState(1);
        Play.EmptyScene();
        var prefab = Microgames.FocusUp();
        // The zone's art is twice as wide as its root's scale.
        prefab.Set("goodFocusZonePrefab", EngineHost.MakePrefab("WideZone", root =>
        {
            var art = Scenes.Obj("Art", root.transform, typeof(SpriteRenderer));
            art.GetComponent<SpriteRenderer>().sprite = Scenes.Blank("Art");
            art.transform.localScale = new Vector3(2f, 1f, 1f);
        }));
        // Over twenty starts with seed 1, the art's bounds, twice the root's width, must stay
        // within x from -6 to 6 with 0.001 of slack, so placement has to use the rendered width,
        // not the root scale.
        for (int i = 0; i < 20; i++)
        {
            var bounds = Play.Start(prefab, Tier.Flow, new List<bool>()).transform.Find("GoodFocusZone_Instance").GetComponentInChildren<Renderer>().bounds;
            Assert.InRange(bounds.min.x, -6.001f, 6f);
            Assert.InRange(bounds.max.x, -6f, 6.001f);
        }
    }

    [Fact]
    public void FocusUpScoresGreatAndGoodAndAMissResetsOrUsesTheSpare()
    {
        var p = Play.EmptyScene();
        var prefab = Microgames.FocusUp();
        // A 60 s duration keeps the timer from ending the game while the test waits for the
        // needle.
        prefab.Set("baseDuration", 60f);
        var results = new List<bool>();
        var game = Play.Start(prefab, Tier.Flow, results);
        var needle = game.transform.Find("Needle");
        // Compares the needle's distance from a zone centre with half the zone's x scale less a
        // margin: a positive margin demands a point well inside, while -0.2 widens the zone so
        // that a miss lies clearly outside both zones.
        bool In(string zone, float margin) =>
            Mathf.Abs(needle.position.x - game.transform.Find(zone).position.x) < game.transform.Find(zone).localScale.x * 0.5f - margin;
        void PressWhen(System.Func<bool> ready) { while (!ready()) p.Frame(); p.Press(Key.Space); }
        System.Func<bool> great = () => In("GreatFocusZone_Instance", 0.2f);
        System.Func<bool> goodOnly = () => In("GoodFocusZone_Instance", 0.2f) && !In("GreatFocusZone_Instance", -0.2f);
        System.Func<bool> miss = () => !In("GoodFocusZone_Instance", -0.2f) && !In("GreatFocusZone_Instance", -0.2f);

        PressWhen(great);
        Assert.Equal(2, game.Get("focusScore"));
        PressWhen(goodOnly);
        Assert.Equal(new[] { true }, results);

        results.Clear();
        game = Play.Start(prefab, Tier.Flow, results);
        needle = game.transform.Find("Needle");
        // In a fresh game the first miss spends the spare and leaves the score at 0; after a great
        // press scores 2, a miss resets it to 0 without ending the game, and the next miss, at 0
        // with no spare, loses.
        PressWhen(miss);
        Assert.Equal((0, false), (game.Get("focusScore"), game.Get("secondChanceAvailable")));
        PressWhen(great);
        Assert.Equal(2, game.Get("focusScore"));
        PressWhen(miss);
        Assert.Equal(0, game.Get("focusScore"));
        Assert.Empty(results);
        PressWhen(miss);
        Assert.Equal(new[] { false }, results);
    }

    [Fact]
    public void KeyTuningHitsRaiseAndMissesLowerTheToneAndTheThresholdDecides()
    {
        var p = Play.EmptyScene();
        var prefab = Microgames.KeyTuning();
        prefab.Set("emptyChanceFlow", 0f);
        var results = new List<bool>();
        var game = Play.Start(prefab, Tier.Flow, results);
        var keys = new Dictionary<string, Key> { ["W"] = Key.W, ["A"] = Key.A, ["S"] = Key.S, ["D"] = Key.D,
            ["Up"] = Key.UpArrow, ["Right"] = Key.RightArrow, ["Down"] = Key.DownArrow, ["Left"] = Key.LeftArrow };
        var zones = new[] { "AcceptZoneTop", "AcceptZoneBottom" }.Select(z => game.transform.Find(z).GetComponent<BoxCollider2D>().bounds).ToList();
        var scores = new List<int>();
        while (results.Count == 0)
        {
            // A note is pressed once it is inside an accept zone and left of x = 2. Substring(5)
            // strips "Note_" and Replace strips the clone suffix to find the key, so
            // Note_Up(Clone) maps to the up arrow.
            var ready = Children(game, "Note_").Where(n => zones.Any(z => z.Contains(n.position) && n.position.x < 2f)).ToList();
            if (ready.Count == 0) p.Frame();
            else p.Press(ready.Select(n => keys[n.name.Substring(5).Replace("(Clone)", "")]).ToArray());
            scores.Add((int)game.Get("toneScore"));
        }
        Assert.Equal(new[] { true }, results);
        // Hitting every note ends in a win with toneScore at 5.
        Assert.Equal(5, scores.Last());

        results.Clear();
        scores.Clear();
        game = Play.Start(prefab, Tier.Flow, results);
        // Pressing nothing loses with a final toneScore under 3, and the number of slots showing
        // Tuned equals that score.
        while (results.Count == 0) { p.Frame(); scores.Add((int)game.Get("toneScore")); }
        Assert.Equal(new[] { false }, results);
        Assert.True(scores.Last() < 3);
        Assert.Equal(scores.Last(), Children(game, "TuneSlot").Count(slot => slot.Find("Tuned").gameObject.activeSelf));
    }
}
