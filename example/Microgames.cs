using System;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using static Scenes;

/// <summary>
/// The six microgame prefabs of GameScene, laid out as each script looks its parts up, inside the
/// camera's view (about 17.8 by 10 units around the origin). Art and sound are blank placeholders.
/// </summary>
public static class Microgames
{
    public static List<MicrogameBase> All() => new List<MicrogameBase>
    {
        FixBugs(), PizzaDef(), SpamThyCode(), ConnectNodes(), FocusUp(), KeyTuning()
    };

    // A microgame prefab with its instruction and its win and lose end panels.
    static T Make<T>(string name, string instruction, Action<Transform, T> build) where T : MicrogameBase
    {
        T game = null;
        EngineHost.MakePrefab(name, root =>
        {
            game = root.AddComponent<T>();
            game.Set("instructionObject", Panel(name + "Instruction", instruction))
                .Set("winEndPanel", Panel(name + "Win", "Win!"))
                .Set("loseEndPanel", Panel(name + "Lose", "Lose!"));
            build(root.transform, game);
        });
        return game;
    }

    static GameObject SpriteObj(string name, Transform parent, Vector3 position, Vector3 scale, params Type[] extra)
    {
        var types = new List<Type> { typeof(SpriteRenderer) };
        types.AddRange(extra);
        var go = Obj(name, parent, position, types.ToArray());
        go.transform.localScale = scale;
        go.GetComponent<SpriteRenderer>().sprite = Blank(name);
        return go;
    }

    static GameObject SpritePrefab(string name, Vector3 scale, params Type[] extra) =>
        EngineHost.MakePrefab(name, root =>
        {
            root.AddComponent<SpriteRenderer>().sprite = Blank(name);
            root.transform.localScale = scale;
            foreach (var t in extra) root.AddComponent(t);
        });

    public static Microgame_FixBugs FixBugs() => Make<Microgame_FixBugs>("Microgame_FixBugs", "Fix the bugs! Click them all.", (root, game) =>
        game.Set("bugPrefab", SpritePrefab("Bug", Vector3.one, typeof(BoxCollider2D)))
            .Set("backgroundRoomPrefabs", new List<GameObject>
            {
                SpritePrefab("OfficeRoom", new Vector3(17f, 9f, 1f)), SpritePrefab("ServerRoom", new Vector3(17f, 9f, 1f))
            }));

    public static Microgame_PizzaDef PizzaDef() => Make<Microgame_PizzaDef>("Microgame_PizzaDef", "Defend the pizza! Drag them away.", (root, game) =>
        game.Set("pizzaTransform", SpriteObj("Pizza", root, Vector3.zero, Vector3.one).transform)
            .Set("baseEnemyPrefab", SpritePrefab("Enemy", Vector3.one, typeof(BoxCollider2D)))
            .Set("enemyRoles", new List<Microgame_PizzaDef.EnemyRole>
            {
                new Microgame_PizzaDef.EnemyRole { roleName = "Designers", sprites = new[] { Blank("Designer") } },
                new Microgame_PizzaDef.EnemyRole { roleName = "Testers", sprites = new[] { Blank("Tester"), Blank("LeadTester") } },
            })
            .Set("winCondition", MicrogameBase.WinCondition.SurviveTimer));

    public static Microgame_SpamThyCode SpamThyCode() => Make<Microgame_SpamThyCode>("Microgame_SpamThyCode", "Spam thy code! Type fast.", (root, game) =>
        game.Set("typedTextDisplay", Text("TypedText", root, ""))
            .Set("charCountDisplay", Text("CharCount", root, "")));

    static readonly string[] nodeTypes = Enum.GetNames(typeof(Microgame_ConnectNodes.NodeType));

    public static Microgame_ConnectNodes ConnectNodes() => Make<Microgame_ConnectNodes>("Microgame_ConnectNodes", "Connect the nodes! Drag each cable to its port.", (root, game) =>
    {
        var cableSpawns = new List<Transform>();
        var portSpawns = new List<Transform>();
        var cables = new List<GameObject>();
        var ports = new List<GameObject>();
        for (int i = 0; i < nodeTypes.Length; i++)
        {
            float y = 3.75f - 1.5f * i;
            cableSpawns.Add(Obj("CableSpawn" + (i + 1), root, new Vector3(-6f, y, 0f)).transform);
            portSpawns.Add(Obj("PortSpawn" + (i + 1), root, new Vector3(6f, y, 0f)).transform);
            cables.Add(EngineHost.MakePrefab("Cable_" + nodeTypes[i], cable =>
            {
                cable.AddComponent<LineRenderer>();
                cable.AddComponent<CableVisualController>();
                var head = Obj("CableHead", cable.transform);
                Obj("CableSnapZone", head.transform, typeof(BoxCollider2D)).GetComponent<BoxCollider2D>().size = new Vector2(0.8f, 0.8f);
                SpriteObj("ColorSticker", head.transform, Vector3.zero, new Vector3(0.5f, 0.5f, 1f));
                Obj("GrabPos", head.transform);
                Obj("CableSnapPos", head.transform);
            }));
            ports.Add(EngineHost.MakePrefab("Port_" + nodeTypes[i], port =>
            {
                Obj("PortSnapZone", port.transform, typeof(BoxCollider2D));
                Obj("PortSnapPos", port.transform);
                SpriteObj("ColorSticker", Obj("PortHousing", port.transform).transform, Vector3.zero, new Vector3(0.5f, 0.5f, 1f));
                Obj("EffectSpawn", port.transform);
            }));
        }
        var sparks = EngineHost.MakePrefab("ConnectSparks", p =>
        {
            var ps = p.AddComponent<ParticleSystem>();
            ps.duration = 0.5f;
            ps.startLifetime = 0.5f;
        });
        game.Set("cableSpawnPoints", cableSpawns).Set("portSpawnPoints", portSpawns)
            .Set("cablePrefabs", cables).Set("portPrefabs", ports)
            .Set("connectSounds", new List<AudioClip> { Clip("Connect", 0.3f) })
            .Set("connectParticlePrefab", sparks);
    });

    public static Microgame_FocusUp FocusUp() => Make<Microgame_FocusUp>("Microgame_FocusUp", "Focus up! Press space in the zone.", (root, game) =>
        game.Set("needleTransform", SpriteObj("Needle", root, Vector3.zero, new Vector3(0.1f, 1.2f, 1f)).transform)
            .Set("needlePointA", Obj("NeedlePointA", root, new Vector3(-6f, 0f, 0f)).transform)
            .Set("needlePointB", Obj("NeedlePointB", root, new Vector3(6f, 0f, 0f)).transform)
            .Set("focusGaugeCollider", SpriteObj("FocusGauge", root, Vector3.zero, new Vector3(12f, 0.5f, 1f), typeof(BoxCollider2D)).GetComponent<BoxCollider2D>())
            .Set("goodFocusZonePrefab", SpritePrefab("GoodFocusZone", Vector3.one))
            .Set("greatFocusZonePrefab", SpritePrefab("GreatFocusZone", Vector3.one))
            .Set("ghostNeedlePrefab", SpritePrefab("GhostNeedle", new Vector3(0.1f, 1.2f, 1f)))
            .Set("goodFocusSound", Clip("GoodFocus", 0.4f)).Set("greatFocusSound", Clip("GreatFocus", 0.4f)).Set("missFocusSound", Clip("MissFocus", 0.4f))
            .Set("goodFocusPAFXPrefab", SpritePrefab("GoodPAFX", Vector3.one))
            .Set("greatFocusPAFXPrefab", SpritePrefab("GreatPAFX", Vector3.one))
            .Set("missFocusPAFXPrefab", SpritePrefab("MissPAFX", Vector3.one)));

    public static Microgame_KeyTuning KeyTuning() => Make<Microgame_KeyTuning>("Microgame_KeyTuning", "Tune the keys! Press W A S D and the arrows in the zone.", (root, game) =>
    {
        BoxCollider2D Zone(string name, float x, float y)
        {
            var zone = Obj(name, root, new Vector3(x, y, 0f), typeof(BoxCollider2D)).GetComponent<BoxCollider2D>();
            zone.size = new Vector2(2f, 1.5f);
            return zone;
        }
        GameObject Note(string name) => SpritePrefab("Note_" + name, new Vector3(0.8f, 0.8f, 1f));
        var slots = new List<GameObject>();
        for (int i = 0; i < 5; i++)
        {
            var slot = Obj("TuneSlot" + (i + 1), root, new Vector3(-4f + 2f * i, 4f, 0f));
            SpriteObj("Tuned", slot.transform, Vector3.zero, Vector3.one);
            SpriteObj("Detuned", slot.transform, Vector3.zero, Vector3.one);
            slots.Add(slot);
        }
        game.Set("spawnPointTop", Obj("SpawnPointTop", root, new Vector3(8f, 1.5f, 0f)).transform)
            .Set("spawnPointBottom", Obj("SpawnPointBottom", root, new Vector3(8f, -1.5f, 0f)).transform)
            .Set("acceptZoneTop", Zone("AcceptZoneTop", 2f, 1.5f)).Set("failZoneTop", Zone("FailZoneTop", -1f, 1.5f))
            .Set("acceptZoneBottom", Zone("AcceptZoneBottom", 2f, -1.5f)).Set("failZoneBottom", Zone("FailZoneBottom", -1f, -1.5f))
            .Set("emptyPrefab", Note("Empty"))
            .Set("wasdPrefabs", new[] { Note("W"), Note("A"), Note("S"), Note("D") })
            .Set("arrowPrefabs", new[] { Note("Up"), Note("Right"), Note("Down"), Note("Left") })
            .Set("tuneScoreSlots", slots)
            .Set("hitSound", Clip("Hit", 0.2f)).Set("missSound", Clip("Miss", 0.2f))
            .Set("hitPAFXPrefab", SpritePrefab("HitPAFX", Vector3.one)).Set("missPAFXPrefab", SpritePrefab("MissPAFX", Vector3.one));
    });
}
