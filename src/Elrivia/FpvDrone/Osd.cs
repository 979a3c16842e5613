/*
 * Builds and updates a screen-space flight overlay that sits over the game view. Show creates the
 * canvas on its first enable and afterwards only toggles it. Paint rewrites the telemetry text and
 * the throttle bar on each call, and does nothing until the canvas exists. The text elements and
 * the bar are built under one shared root, and every reference to them is kept in static fields.
 */
using UnityEngine;
using UnityEngine.UI;

namespace Elrivia.FpvDrone
{
    /// <summary>
    /// Betaflight-style overlay, drawn as a Unity uGUI canvas with the built-in LegacyRuntime font.
    /// </summary>
    internal static class Osd
    {
        /// <summary>
        /// Root canvas. It stays null until the first Show(true), and Paint uses that null check to
        /// skip drawing.
        /// </summary>
        static GameObject _go;
        static Text _left, _center, _right;
        static Image _thrBar;

        internal static void Show(bool on)
        {
            // The canvas is built only once and later calls just reuse it. Show(false) before any
            // Show(true) does nothing.
            if (on && _go == null) Build();
            if (_go != null) _go.SetActive(on);
        }

        /// <summary>A screen-space overlay canvas, shared by the OSD and the settings panel.</summary>
        internal static GameObject NewCanvas(string name, int sortingOrder)
        {
            var go = new GameObject(name, typeof(Canvas), typeof(CanvasScaler));
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = sortingOrder;
            var scaler = go.GetComponent<CanvasScaler>();
            // Matching fully to height scales the UI with screen height only. A 1440-pixel-tall
            // screen gives a scale of 1440/1080 ≈ 1.33 whatever the width.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            // Keeps the canvas alive across scene loads, so _go stays valid and Build is not
            // repeated.
            Object.DontDestroyOnLoad(go);
            return go;
        }

        static void Build()
        {
            // A sorting order of 30000 draws this overlay above overlay canvases that have a lower
            // order.
            _go = NewCanvas("FpvDroneOsd", 30000);
            Font font = Resources.GetBuiltinResource<Font>("LegacyRuntime.ttf");

            // Left and right readouts sit 28 units in from the bottom corners and 26 up. The
            // centre warning line sits 80 units above screen centre.
            _left = MakeText(font, new Vector2(0f, 0f), new Vector2(28f, 26f), TextAnchor.LowerLeft, 26);
            _right = MakeText(font, new Vector2(1f, 0f), new Vector2(-28f, 26f), TextAnchor.LowerRight, 26);
            _center = MakeText(font, new Vector2(.5f, .5f), new Vector2(0f, 80f), TextAnchor.MiddleCenter, 44);

            // The crosshair keeps the RectTransform defaults, so it stays centred on the canvas.
            var cross = new GameObject("cross", typeof(RectTransform), typeof(Text)).GetComponent<Text>();
            cross.transform.SetParent(_go.transform, false);
            cross.font = font;
            cross.fontSize = 34;
            cross.alignment = TextAnchor.MiddleCenter;
            cross.text = "—+—";
            cross.color = new Color(1f, 1f, 1f, .75f);
            ((RectTransform)cross.transform).sizeDelta = new Vector2(200f, 60f);

            // throttle bar, left edge
            var bg = new GameObject("thrbg", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            bg.transform.SetParent(_go.transform, false);
            bg.color = new Color(0f, 0f, 0f, .45f);
            var bgRt = (RectTransform)bg.transform;
            // Anchor and pivot are at the middle of the left edge, so the 260-unit background
            // reaches 130 units above and below screen centre, 30 units in from the edge.
            bgRt.anchorMin = bgRt.anchorMax = bgRt.pivot = new Vector2(0f, .5f);
            bgRt.anchoredPosition = new Vector2(30f, 0f);
            bgRt.sizeDelta = new Vector2(14f, 260f);
            _thrBar = new GameObject("thr", typeof(RectTransform), typeof(Image)).GetComponent<Image>();
            _thrBar.transform.SetParent(bg.transform, false);
            _thrBar.color = new Color(1f, 1f, 1f, .85f);
            var thrRt = (RectTransform)_thrBar.transform;
            // The fill stretches across the background's width and is pinned to its bottom. Paint
            // sets its height to 260 × throttle, so it grows upward from zero.
            thrRt.anchorMin = new Vector2(0f, 0f);
            thrRt.anchorMax = new Vector2(1f, 0f);
            thrRt.pivot = new Vector2(.5f, 0f);
            thrRt.anchoredPosition = Vector2.zero;
            thrRt.sizeDelta = new Vector2(0f, 0f);
        }

        static Text MakeText(Font font, Vector2 anchor, Vector2 pos, TextAnchor align, int size)
        {
            // The Outline component gives each readout a dark edge so the white text stays
            // readable over bright terrain.
            var t = new GameObject("t", typeof(RectTransform), typeof(Text), typeof(Outline)).GetComponent<Text>();
            t.transform.SetParent(_go.transform, false);
            t.font = font;
            t.fontSize = size;
            t.alignment = align;
            t.color = Color.white;
            t.GetComponent<Outline>().effectColor = new Color(0f, 0f, 0f, .85f);
            var rt = (RectTransform)t.transform;
            // Anchor and pivot share one point, so pos is an offset from that screen point. The
            // 900×120 box then aligns its text inside by align.
            rt.anchorMin = rt.anchorMax = rt.pivot = anchor;
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(900f, 120f);
            return t;
        }

        internal static void Paint(Vector3 pos, Vector3 vel, Player p, float thr, float battery, bool angle, string alert, bool pad)
        {
            if (_go == null) return;
            // Altitude is measured above the terrain when ZoneSystem can give a ground height.
            // Otherwise ground equals pos.y, and ALT shows 0.
            float ground = ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(pos, out float h) ? h : pos.y;
            float dist = Vector3.Distance(pos, p.transform.position);
            // Splits the remaining seconds for the BAT readout. For example, 125.7 gives 2:05.
            // Negative values clamp to 0:00.
            int min = Mathf.Max(0, (int)(battery / 60f)), sec = Mathf.Max(0, (int)(battery % 60f));
            // Speed is converted from m/s to km/h by multiplying by 3.6, so 10 m/s shows 36. DIST
            // is measured from the drone to the player's character.
            _left.text = string.Format("{0:0} km/h    ALT {1:0} m    DIST {2:0} m", vel.magnitude * 3.6f, pos.y - ground, dist);
            // Without a gamepad, a second line lists the keyboard controls.
            _right.text = string.Format("{0}    THR {1:0}%    BAT {2}:{3:00}", angle ? "ANGLE" : "ACRO", thr * 100f, min, sec)
                        + (pad ? "" : "\nno gamepad: Space / Shift throttle, WASD, Q/E");
            // An explicit alert always wins. Otherwise LOW SIGNAL shows past 85% of range (195.5 m
            // at the default 230 m). Otherwise LOW BATTERY shows under 30 s, and nothing shows if
            // neither applies.
            _center.text = alert ?? (dist > Plugin.Range.Value * .85f ? "LOW SIGNAL" : battery < 30f ? "LOW BATTERY" : "");
            // Alerts are drawn red and the softer warnings amber.
            _center.color = alert != null ? new Color(1f, .35f, .3f) : new Color(1f, .85f, .3f);
            ((RectTransform)_thrBar.transform).sizeDelta = new Vector2(0f, 260f * thr);
        }
    }
}
