// Stand-in for the game engine's built-in components: camera, 2D colliders and physics queries,
// renderers, particles, sprites and audio, and the UI and TextMeshPro components. Nothing is drawn
// or heard: sound output and the screen are devices this machine doesn't have, so the components
// keep the state the game's scripts set and read.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public sealed class Camera : Behaviour
    {
        public float orthographicSize = 5f;

        // The enabled camera tagged MainCamera in the loaded scenes.
        public static Camera main => EngineHost.objects
            .Where(o => o.tag == "MainCamera" && o.activeInHierarchy)
            .Select(o => o.GetComponent<Camera>()).FirstOrDefault(c => c != null && c.enabled);

        float HalfHeight => orthographicSize;
        float HalfWidth => orthographicSize * EngineHost.ScreenWidth / EngineHost.ScreenHeight;

        public Vector3 ScreenToWorldPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3(
                c.x + (position.x / EngineHost.ScreenWidth * 2f - 1f) * HalfWidth,
                c.y + (position.y / EngineHost.ScreenHeight * 2f - 1f) * HalfHeight,
                c.z + position.z);
        }

        public Vector3 WorldToScreenPoint(Vector3 position)
        {
            Vector3 c = transform.position;
            return new Vector3(
                ((position.x - c.x) / HalfWidth + 1f) * 0.5f * EngineHost.ScreenWidth,
                ((position.y - c.y) / HalfHeight + 1f) * 0.5f * EngineHost.ScreenHeight,
                position.z - c.z);
        }
    }

    public class Collider2D : Behaviour
    {
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        internal virtual bool OverlapPoint(Vector2 point) => false;
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size = new Vector2(1f, 1f);
        public Vector2 offset;

        Vector3[] Corners()
        {
            Vector2 h = size * 0.5f;
            return new[] { new Vector2(-h.x, -h.y), new Vector2(h.x, -h.y), new Vector2(h.x, h.y), new Vector2(-h.x, h.y) }
                .Select(c => { var w = transform.TransformPoint(offset + c); w.z = transform.position.z; return w; }).ToArray();
        }

        public override Bounds bounds => Bounds.Around(Corners());

        internal override bool OverlapPoint(Vector2 point)
        {
            Vector3 local = transform.InverseTransformPoint(new Vector3(point.x, point.y, transform.position.z)) - (Vector3)offset;
            return Math.Abs(local.x) <= size.x * 0.5f + 1e-5f && Math.Abs(local.y) <= size.y * 0.5f + 1e-5f;
        }
    }

    public struct RaycastHit2D
    {
        public Collider2D collider { get; internal set; }
    }

    public static class Physics2D
    {
        // The enabled collider of an active object whose shape holds the point, lowest z first.
        public static Collider2D OverlapPoint(Vector2 point) => EngineHost.objects
            .Where(o => o.activeInHierarchy)
            .SelectMany(o => o.components.OfType<Collider2D>())
            .Where(c => c.enabled && !c.destroyed && c.OverlapPoint(point))
            .OrderBy(c => c.transform.position.z)
            .FirstOrDefault();

        // The game casts with a zero direction, which finds the collider at the origin.
        public static RaycastHit2D Raycast(Vector2 origin, Vector2 direction) => new RaycastHit2D { collider = OverlapPoint(origin) };
    }

    public sealed class Sprite : Object { }

    public class Renderer : Component
    {
        public bool enabled = true;
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
    }

    public sealed class SpriteRenderer : Renderer
    {
        public Color color = Color.white;
        public Sprite sprite;

        // A sprite is one unit square, placed and scaled by the transform.
        public override Bounds bounds => sprite == null ? base.bounds : Bounds.Around(
            new[] { new Vector3(-0.5f, -0.5f), new Vector3(0.5f, -0.5f), new Vector3(0.5f, 0.5f), new Vector3(-0.5f, 0.5f) }
                .Select(c => { var w = transform.TransformPoint(c); w.z = transform.position.z; return w; }).ToArray());
    }

    public sealed class LineRenderer : Renderer
    {
        public int positionCount;
        public float startWidth = 1f, endWidth = 1f;
        internal Vector3[] positions = new Vector3[0];

        public void SetPositions(Vector3[] points)
        {
            positions = points.Take(positionCount).ToArray();
        }
    }

    public enum ParticleSystemCurveMode { Constant, Curve, TwoCurves, TwoConstants }

    public sealed class ParticleSystem : Component
    {
        public float duration = 5f;
        public float startLifetime = 5f;
        public MainModule main => new MainModule(this);

        public struct MainModule
        {
            readonly ParticleSystem system;
            internal MainModule(ParticleSystem system) { this.system = system; }
            public float duration => system.duration;
            public MinMaxCurve startLifetime => new MinMaxCurve { mode = ParticleSystemCurveMode.Constant, constant = system.startLifetime };
        }

        public struct MinMaxCurve
        {
            public ParticleSystemCurveMode mode;
            public float constant;
        }
    }

    // A silent clip: a name and a length.
    public sealed class AudioClip : Object
    {
        public float length { get; private set; }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream) =>
            new AudioClip { name = name, length = (float)lengthSamples / frequency };
    }

    public sealed class AudioSource : Behaviour
    {
        public AudioClip clip;
        public bool loop;
        float startedAt = float.NaN;

        public bool isPlaying => clip != null && !float.IsNaN(startedAt) && (loop || Time.time - startedAt < clip.length);
        // The playback position in seconds.
        public float time => isPlaying ? (Time.time - startedAt) % clip.length : 0f;

        public void Play() { startedAt = Time.time; }

        // A temporary "One shot audio" object plays the clip at the point and is destroyed when
        // the clip has run.
        public static void PlayClipAtPoint(AudioClip clip, Vector3 position)
        {
            var go = new GameObject("One shot audio");
            go.transform.position = position;
            var source = go.AddComponent<AudioSource>();
            source.clip = clip;
            source.Play();
            Object.Destroy(go, clip.length);
        }
    }
}

namespace UnityEngine.UI
{
    [RequireComponent(typeof(RectTransform))]
    public sealed class Image : Behaviour
    {
        public Sprite sprite;
        public Color color = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public sealed class Button : Behaviour
    {
        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();

        public sealed class ButtonClickedEvent
        {
            readonly List<Action> listeners = new List<Action>();
            public void AddListener(Action call) => listeners.Add(call);
            public void RemoveListener(Action call) => listeners.Remove(call);
            public void Invoke() { foreach (var l in listeners.ToArray()) l(); }
        }
    }
}

namespace TMPro
{
    [UnityEngine.RequireComponent(typeof(UnityEngine.RectTransform))]
    public sealed class TextMeshProUGUI : UnityEngine.Behaviour
    {
        public string text = "";
    }
}
