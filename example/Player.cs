using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// Does the engine's part for a player: runs the frames at 60 a second and turns typed commands
/// into clicks, keys and mouse moves.
/// </summary>
public class Player
{
    public const float FrameTime = 1f / 60f;
    public const string Usage = "commands: wait SECONDS | click NAME | key KEY | type TEXT | down X Y | move X Y | up X Y | show | quit";

    // Starts the player on the named scene, or on no scene when null.
    public Player(string scene = "MainMenu")
    {
        EngineHost.Reset();
        Scenes.Register();
        if (scene == null) return;
        EngineHost.LoadScene(scene);
        Frame();
    }

    public bool Quit => EngineHost.QuitRequested;

    public void Frame()
    {
        EngineHost.Step(FrameTime);
        if (Quit) Console.WriteLine("Application.Quit was called: the game closes.");
    }

    public void Wait(float seconds)
    {
        for (int i = 0, n = (int)Math.Round(seconds / FrameTime); i < n && !Quit; i++) Frame();
    }

    public void Click(string name)
    {
        var button = Find(name)?.GetComponent<Button>() ?? throw new ArgumentException($"no active button named {name}");
        button.onClick.Invoke();
        Frame();
    }

    // Presses the keys together for one frame and releases them on the next.
    public void Press(params Key[] keys)
    {
        foreach (var k in keys) EngineHost.SetKey(k, true);
        Frame();
        foreach (var k in keys) EngineHost.SetKey(k, false);
        Frame();
    }

    public void Type(string text)
    {
        foreach (char c in text) Press(KeysFor(c.ToString()));
    }

    public void Mouse(Vector2 world, bool down)
    {
        EngineHost.SetMouse(Camera.main.WorldToScreenPoint(world), down);
        Frame();
    }

    public static GameObject Find(string name) => EngineHost.Roots().Select(r => Find(r.transform, name)).FirstOrDefault(g => g != null);

    static GameObject Find(Transform t, string name)
    {
        if (!t.gameObject.activeSelf) return null;
        if (t.gameObject.name == name) return t.gameObject;
        for (int i = 0; i < t.childCount; i++)
        {
            var found = Find(t.GetChild(i), name);
            if (found != null) return found;
        }
        return null;
    }

    // A key name (a letter or digit, space, up, enter...) or keys joined by '+', as ctrl+v.
    public static Key[] KeysFor(string name)
    {
        return name.Length > 1 && name.Contains('+') ? name.Split('+').SelectMany(KeysFor).ToArray() : new[] { KeyFor(name) };
    }

    static Key KeyFor(string name)
    {
        const string symbols = " `';,./\\[]-=";
        var symbolKeys = new[] { Key.Space, Key.Backquote, Key.Quote,
            Key.Semicolon, Key.Comma, Key.Period, Key.Slash,
            Key.Backslash, Key.LeftBracket, Key.RightBracket,
            Key.Minus, Key.Equals };
        if (name.Length == 1)
        {
            char c = char.ToUpperInvariant(name[0]);
            if (c >= 'A' && c <= 'Z') return Key.A + (c - 'A');
            if (c >= '1' && c <= '9') return Key.Digit1 + (c - '1');
            if (c == '0') return Key.Digit0;
            if (symbols.IndexOf(c) >= 0) return symbolKeys[symbols.IndexOf(c)];
        }
        switch (name.ToLowerInvariant())
        {
            case "space": return Key.Space;
            case "up": return Key.UpArrow;
            case "down": return Key.DownArrow;
            case "left": return Key.LeftArrow;
            case "right": return Key.RightArrow;
            case "enter": return Key.Enter;
            case "tab": return Key.Tab;
            case "escape": return Key.Escape;
            case "backspace": return Key.Backspace;
            case "shift": return Key.LeftShift;
            case "ctrl": return Key.LeftCtrl;
            case "alt": return Key.LeftAlt;
        }
        throw new ArgumentException($"unknown key {name}");
    }

    // The screen as text: each active object with its position and what it shows.
    public static string Show()
    {
        var sb = new StringBuilder();
        foreach (var root in EngineHost.Roots()) Show(root.transform, 0, sb);
        return sb.ToString();
    }

    static void Show(Transform t, int depth, StringBuilder sb)
    {
        var go = t.gameObject;
        if (!go.activeSelf) return;
        sb.Append(new string(' ', depth * 2)).Append(go.name).Append(' ').Append(t.position);
        var text = go.GetComponent<TextMeshProUGUI>();
        if (text != null) sb.Append(" text=\"").Append(text.text).Append('"');
        var image = go.GetComponent<Image>();
        if (image != null) sb.Append(" color=").Append(image.color).Append(image.sprite != null ? " sprite=" + image.sprite.name : "");
        var sprite = go.GetComponent<SpriteRenderer>();
        if (sprite != null) sb.Append(" color=").Append(sprite.color);
        if (t is RectTransform rect) sb.Append(" width=").Append(rect.sizeDelta.x.ToString("F1", CultureInfo.InvariantCulture));
        if (t.localScale != Vector3.one) sb.Append(" scale=").Append(t.localScale);
        var audio = go.GetComponent<AudioSource>();
        if (audio != null && audio.isPlaying) sb.Append(" playing=").Append(audio.clip.name);
        sb.AppendLine();
        for (int i = 0; i < t.childCount; i++) Show(t.GetChild(i), depth + 1, sb);
    }

    /// <summary>Runs one command line; false when the program should end.</summary>
    public bool Run(string line)
    {
        var parts = line.Trim().Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return true;
        string arg = parts.Length > 1 ? parts[1].Trim() : "";
        try
        {
            switch (parts[0].ToLowerInvariant())
            {
                case "quit": return false;
                case "wait": Wait(float.Parse(arg, CultureInfo.InvariantCulture)); break;
                case "click": Click(arg); break;
                case "key": Press(KeysFor(arg)); break;
                case "type": Type(parts[1]); break;
                case "down": case "move": case "up":
                    var xy = arg.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(s => float.Parse(s, CultureInfo.InvariantCulture)).ToArray();
                    Mouse(new Vector2(xy[0], xy[1]), parts[0].ToLowerInvariant() != "up");
                    break;
                case "show": Console.Write(Show()); break;
                default: throw new ArgumentException("unknown command");
            }
        }
        catch (Exception e) when (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException)
        {
            Console.WriteLine($"? {e.Message}. {Usage}");
        }
        return !Quit;
    }
}
