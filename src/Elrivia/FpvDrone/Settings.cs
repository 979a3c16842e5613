using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.FpvDrone
{
    /// <summary>
    /// Slider panel for the rates, physics and camera settings, a uGUI canvas like the OSD.
    /// </summary>
    internal static class Settings
    {
        /// <summary>
        /// Built on first open and then reused; hidden rather than destroyed when closed.
        /// </summary>
        static GameObject _go;
        static Font _font;

        internal static bool Open => _go != null && _go.activeSelf;

        internal static void Toggle()
        {
            if (Open) { Close(); return; }
            if (_go == null) Build();
            _go.SetActive(true);
            // The mouse is freed so the sliders can be dragged.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;
        }

        internal static void Close()
        {
            if (_go != null) _go.SetActive(false);
            Cursor.lockState = CursorLockMode.Locked;
            Cursor.visible = false;
        }

        static void Build()
        {
            // One above the OSD so the panel covers it.
            _go = Osd.NewCanvas("FpvDroneSettings", 30001);
            // The raycaster lets the mouse reach the sliders.
            _go.AddComponent<GraphicRaycaster>();
            _font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            // A dark box in the middle of the screen: the title on top, then one row every 60 units.
            var panel = MakeImage("panel", _go.transform, new Color(0f, 0f, 0f, .75f));
            ((RectTransform)panel.transform).sizeDelta = new Vector2(820f, 520f);
            var title = MakeText("title", panel.transform, new Vector2(0f, 215f), TextAnchor.MiddleCenter, 30);
            title.text = "Drone settings (" + Plugin.SettingsKey.Value + " / Esc to close)";
            Row(panel.transform, 0, Plugin.MaxRate, 100f, 1500f);
            Row(panel.transform, 1, Plugin.Expo, 0f, 1f);
            Row(panel.transform, 2, Plugin.AngleMax, 10f, 80f);
            Row(panel.transform, 3, Plugin.ThrustG, 1f, 10f);
            Row(panel.transform, 4, Plugin.Drag, 0f, .05f);
            Row(panel.transform, 5, Plugin.CamTilt, 0f, 60f);
            Row(panel.transform, 6, Plugin.Fov, 60f, 130f);
        }

        static void Row(Transform parent, int i, ConfigEntry<float> entry, float min, float max)
        {
            string key = entry.Definition.Key;
            float y = 150f - 60f * i;
            var label = MakeText("label", parent, new Vector2(-200f, y), TextAnchor.MiddleLeft, 24);
            label.text = string.Format("{0}  {1:0.###}", key, entry.Value);

            // The slider's own image is the track; the fill and handle follow the value.
            var slider = new GameObject(key, typeof(RectTransform), typeof(Image), typeof(Slider)).GetComponent<Slider>();
            slider.transform.SetParent(parent, false);
            slider.GetComponent<Image>().color = new Color(1f, 1f, 1f, .25f);
            var rt = (RectTransform)slider.transform;
            rt.anchoredPosition = new Vector2(190f, y);
            rt.sizeDelta = new Vector2(380f, 18f);
            var fill = MakeImage("fill", slider.transform, new Color(1f, .85f, .3f, .9f));
            ((RectTransform)fill.transform).sizeDelta = Vector2.zero;
            var handle = MakeImage("handle", slider.transform, Color.white);
            ((RectTransform)handle.transform).sizeDelta = new Vector2(14f, 10f);
            slider.fillRect = fill.rectTransform;
            slider.handleRect = handle.rectTransform;
            slider.targetGraphic = handle;
            // Range before value so it isn't clamped to 0..1; listener last so building writes nothing.
            slider.minValue = min;
            slider.maxValue = max;
            slider.value = entry.Value;
            slider.onValueChanged.AddListener(v => { entry.Value = v; label.text = string.Format("{0}  {1:0.###}", key, v); });
        }

        static Image MakeImage(string name, Transform parent, Color color)
        {
            var img = new GameObject(name, typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            img.transform.SetParent(parent, false);
            img.color = color;
            return img;
        }

        static Text MakeText(string name, Transform parent, Vector2 pos, TextAnchor align, int size)
        {
            var t = new GameObject(name, typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            t.transform.SetParent(parent, false);
            t.font = _font;
            t.fontSize = size;
            t.alignment = align;
            t.color = Color.white;
            // Long lines run past the box rather than wrap.
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            var rt = (RectTransform)t.transform;
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(380f, 50f);
            return t;
        }
    }
}
