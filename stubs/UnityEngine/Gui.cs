// Stand-in for the engine's immediate-mode GUI, uGUI canvas parts, particles, audio and the input
// system's gamepad. Nothing is drawn or played: GUI.Label records each text of the frame so the
// host can print the screen; particles only count what they emit.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public enum EventType { MouseDown, MouseUp, MouseMove, MouseDrag, KeyDown, KeyUp, ScrollWheel, Repaint, Layout }
    public class Event
    {
        /// <summary>
        /// Never null here, and typed Layout until the loop sets Repaint. In Unity, Event.current
        /// is null outside OnGUI calls.
        /// </summary>
        public static Event current { get; set; } = new Event();
        public EventType type { get; set; } = EventType.Layout;
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }

    public class GUIStyleState { public Color textColor { get; set; } = Color.white; public Texture2D background { get; set; } }

    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle o) { fontSize = o.fontSize; fontStyle = o.fontStyle; alignment = o.alignment; richText = o.richText; wordWrap = o.wordWrap; normal = new GUIStyleState { textColor = o.normal.textColor }; }
        public int fontSize { get; set; }
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public bool richText { get; set; }
        public bool wordWrap { get; set; }
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }

    public class GUISkin { public GUIStyle label { get; } = new GUIStyle(); public GUIStyle box { get; } = new GUIStyle(); }

    public static class GUI
    {
        /// <summary>Texts drawn this frame, in order.</summary>
        public static readonly List<string> Labels = new List<string>();
        internal static void BeginFrame() => Labels.Clear();
        public static GUISkin skin { get; set; } = new GUISkin();
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static int depth { get; set; }
        public static void Label(Rect r, string text) => Labels.Add(text);
        public static void Label(Rect r, string text, GUIStyle style) => Labels.Add(text);
        public static void Box(Rect r, string text) => Labels.Add(text);
        public static void DrawTexture(Rect r, Texture t) { }
        public static void DrawTextureWithTexCoords(Rect r, Texture t, Rect uv) { }
    }

    public static class GUIUtility
    {
        public static void RotateAroundPivot(float angle, Vector2 pivot) { }
    }

    public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

    public class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; }
        public int sortingOrder { get; set; }
    }

    public enum ParticleSystemSimulationSpace { Local, World }
    public enum ParticleSystemRenderMode { Billboard }

    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constant;
            public static implicit operator MinMaxCurve(float f) => new MinMaxCurve { constant = f };
        }
        public struct MinMaxGradient
        {
            public Color color;
            public static implicit operator MinMaxGradient(Color c) => new MinMaxGradient { color = c };
        }
        public class MainSettings
        {
            public float duration { get; set; } = 5f;
            public bool loop { get; set; } = true;
            public bool playOnAwake { get; set; } = true;
            public MinMaxCurve startLifetime { get; set; } = 5f;
            public MinMaxCurve startSpeed { get; set; } = 5f;
            public MinMaxCurve startSize { get; set; } = 1f;
            public MinMaxGradient startColor { get; set; } = Color.white;
            public MinMaxCurve gravityModifier { get; set; }
            public int maxParticles { get; set; } = 1000;
            public ParticleSystemSimulationSpace simulationSpace { get; set; }
        }
        public class EmissionSettings { public bool enabled { get; set; } = true; }
        public class ShapeSettings { public bool enabled { get; set; } = true; public float radius { get; set; } = 1f; }

        readonly List<float> _deaths = new List<float>();
        public MainSettings main { get; } = new MainSettings();
        public EmissionSettings emission { get; } = new EmissionSettings();
        public ShapeSettings shape { get; } = new ShapeSettings();
        public bool isPlaying { get; private set; }
        public int particleCount { get { _deaths.RemoveAll(t => t <= Time.time); return _deaths.Count; } }
        /// <summary>
        /// Play and Stop only flip the flag, so nothing is emitted over time and only Emit adds
        /// particles. A playing Unity system emits by its emission rate on its own.
        /// </summary>
        public void Play() => isPlaying = true;
        public void Stop() => isPlaying = false;
        /// <summary>Each emitted particle lives for the start lifetime.</summary>
        public void Emit(int n)
        {
            for (int i = 0; i < n && particleCount < main.maxParticles; i++) _deaths.Add(Time.time + main.startLifetime.constant);
        }
    }

    public class ParticleSystemRenderer : Renderer
    {
        public ParticleSystemRenderMode renderMode { get; set; }
    }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public class AudioClip : Object
    {
        public delegate void PCMReaderCallback(float[] data);
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => samples / (float)frequency;
        public static AudioClip Create(string name, int samples, int channels, int frequency, bool stream, PCMReaderCallback reader)
        {
            // The stream flag is ignored and whatever the reader writes is dropped, so the clip
            // keeps only its sizes. Unity keeps the samples it reads, and for a streamed clip it
            // calls the reader again during playback.
            var c = new AudioClip { name = name, samples = samples, channels = channels, frequency = frequency };
            // The engine pulls the samples once for a clip that is not streamed.
            reader?.Invoke(new float[samples * channels]);
            return c;
        }
    }

    public class AudioSource : Behaviour
    {
        public AudioClip clip { get; set; }
        public bool loop { get; set; }
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public AudioRolloffMode rolloffMode { get; set; }
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public float dopplerLevel { get; set; } = 1f;
        public bool playOnAwake { get; set; } = true;
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }
        public bool isPlaying { get; private set; }
        /// <summary>
        /// isPlaying stays true until Stop, since nothing here ends the clip. In Unity it turns
        /// false once a clip that does not loop has played to its end.
        /// </summary>
        public void Play() => isPlaying = clip != null;
        public void Stop() => isPlaying = false;
    }

    public class AudioListener : Behaviour { }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}

namespace UnityEngine.UI
{
    public class Graphic : Behaviour
    {
        public Color color { get; set; } = Color.white;
        public RectTransform rectTransform => transform as RectTransform;
    }

    public class Text : Graphic
    {
        public string text { get; set; } = "";
        public Font font { get; set; }
        public int fontSize { get; set; } = 14;
        public FontStyle fontStyle { get; set; }
        public TextAnchor alignment { get; set; }
        public HorizontalWrapMode horizontalOverflow { get; set; }
    }
    public enum HorizontalWrapMode { Wrap, Overflow }

    public class Image : Graphic
    {
        public Sprite sprite { get; set; }
    }

    public class Outline : Behaviour
    {
        public Color effectColor { get; set; }
    }

    public class CanvasScaler : Behaviour
    {
        public enum ScaleMode { ConstantPixelSize, ScaleWithScreenSize, ConstantPhysicalSize }
        public ScaleMode uiScaleMode { get; set; }
        public Vector2 referenceResolution { get; set; }
        public float matchWidthOrHeight { get; set; }
    }

    public class GraphicRaycaster : Behaviour { }

    public class Slider : Behaviour
    {
        public class SliderEvent
        {
            readonly List<Action<float>> _listeners = new List<Action<float>>();
            public void AddListener(Action<float> a) => _listeners.Add(a);
            public void Invoke(float v) { foreach (var l in _listeners.ToArray()) l(v); }
        }
        float _value;
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1f;
        public bool wholeNumbers { get; set; }
        public Graphic targetGraphic { get; set; }
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public SliderEvent onValueChanged { get; } = new SliderEvent();
        /// <summary>Clamped to the range; a change calls the listeners.</summary>
        public float value
        {
            get => _value;
            set
            {
                float v = Mathf.Clamp(wholeNumbers ? Mathf.RoundToInt(value) : value, minValue, maxValue);
                if (v == _value) return;
                _value = v;
                onValueChanged.Invoke(v);
            }
        }
    }
}

namespace UnityEngine.InputSystem
{
    namespace Controls
    {
        public class AxisControl
        {
            internal float Value;
            public float ReadValue() => Value;
        }
        public class ButtonControl : AxisControl
        {
            internal int PressedFrame = -1;
            public bool isPressed => Value > 0.5f;
            public bool wasPressedThisFrame => PressedFrame == Time.frameCount;
        }
        public class StickControl
        {
            public AxisControl x { get; } = new AxisControl();
            public AxisControl y { get; } = new AxisControl();
            public Vector2 ReadValue() => new Vector2(x.Value, y.Value);
        }
    }

    /// <summary>The pad the host plugs in; null until then.</summary>
    public class Gamepad
    {
        public static Gamepad current { get; private set; }
        /// <summary>
        /// Each plug creates a new pad with every axis at zero and no button pressed. In the Input
        /// System, Gamepad.current is the most recently used or added gamepad, and it is null only
        /// when none is connected.
        /// </summary>
        public static void Plug(bool on) => current = on ? new Gamepad() : null;

        public Controls.StickControl leftStick { get; } = new Controls.StickControl();
        public Controls.StickControl rightStick { get; } = new Controls.StickControl();
        public Controls.ButtonControl leftTrigger { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl rightTrigger { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl buttonNorth { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl buttonEast { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl buttonSouth { get; } = new Controls.ButtonControl();
        public Controls.ButtonControl buttonWest { get; } = new Controls.ButtonControl();

        /// <summary>Sets a stick axis or trigger, or presses a button for the next frame.</summary>
        public bool Set(string control, float value)
        {
            switch (control)
            {
                case "leftStickX": leftStick.x.Value = value; return true;
                case "leftStickY": leftStick.y.Value = value; return true;
                case "rightStickX": rightStick.x.Value = value; return true;
                case "rightStickY": rightStick.y.Value = value; return true;
                case "leftTrigger": return Pull(leftTrigger, value);
                case "rightTrigger": return Pull(rightTrigger, value);
            }
            var b = control == "buttonNorth" ? buttonNorth : control == "buttonEast" ? buttonEast
                : control == "buttonSouth" ? buttonSouth : control == "buttonWest" ? buttonWest : null;
            if (b == null) return false;
            // A button set this way only gets a press frame, never a value, so isPressed stays
            // false while wasPressedThisFrame is true for that one frame. A pressed Input System
            // button also reads as pressed until it is released.
            b.PressedFrame = Time.frameCount + 1;
            return true;
        }

        // A trigger pulled past half way counts as pressed on the next frame.
        static bool Pull(Controls.ButtonControl t, float value)
        {
            if (value > 0.5f && t.Value <= 0.5f) t.PressedFrame = Time.frameCount + 1;
            t.Value = value;
            return true;
        }
    }
}
