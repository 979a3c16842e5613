/*
 * Draws the drone camera overlay with Unity's immediate-mode GUI: a vignette, scanlines, animated
 * static and an on-screen display of flight data. Awake builds the textures once. OnGUI runs on
 * each repaint while FpvSession reports the camera active. It sets the static strength from the
 * link signal and the static transition, refills the noise texture, then either blinks a lost-link
 * message or hands off to DrawOsd. Shadowed draws each text line over a dark offset copy. The
 * component reads FpvSession and the current DroneFlight, and keeps only its textures, styles and
 * the help timer.
 */
using UnityEngine;

namespace FPVDrone
{
    class FpvHud : MonoBehaviour
    {
        /// <summary>
        /// Noise resolution. The texture is stretched over the whole screen with point filtering,
        /// so each noise pixel shows as a hard-edged block.
        /// </summary>
        const int NoiseW = 192, NoiseH = 108;

        System.Random _rng = new System.Random();
        Texture2D _noise, _white, _vignette, _scan;
        /// <summary>
        /// Pixel buffer for the noise, allocated once so that FillNoise builds no new array each
        /// frame.
        /// </summary>
        Color32[] _px;
        GUIStyle _style, _big, _small;
        /// <summary>
        /// Time until which the control help line stays on screen. OnGUI sets it when a new flight
        /// appears.
        /// </summary>
        float _helpUntil;
        /// <summary>
        /// Flight seen on the previous repaint, compared with the current one to notice a new
        /// flight.
        /// </summary>
        DroneFlight _lastFlight;

        void Awake()
        {
            _noise = new Texture2D(NoiseW, NoiseH, TextureFormat.RGBA32, false)
            {
                filterMode = FilterMode.Point, wrapMode = TextureWrapMode.Repeat
            };
            _px = new Color32[NoiseW * NoiseH];
            _white = Texture2D.whiteTexture;

            // Vignette whose alpha is 0 around the centre and grows toward the edges and corners.
            _vignette = new Texture2D(128, 128, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp };
            var v = new Color32[128 * 128];
            for (int y = 0; y < 128; y++)
                for (int x = 0; x < 128; x++)
                {
                    float nx = x / 127f * 2 - 1, ny = y / 127f * 2 - 1;
                    // The 0.8 factor shrinks the horizontal term, so the clear area is an ellipse
                    // wider than it is tall. Centre: distance 0, so d clamps to 0 and alpha is 0.
                    // Side midpoint: sqrt(0.8)=0.894, (0.894-0.65)/0.75≈0.33, alpha≈21. Corner:
                    // sqrt(1.8)=1.342, (1.342-0.65)/0.75≈0.92, alpha≈169.
                    float d = Mathf.Clamp01((Mathf.Sqrt(nx * nx * 0.8f + ny * ny) - 0.65f) / 0.75f);
                    v[y * 128 + x] = new Color32(0, 0, 0, (byte)(d * d * 200));
                }
            _vignette.SetPixels32(v);
            _vignette.Apply();

            // One dark texel above three clear ones. OnGUI tiles it h/4 times down the screen,
            // which darkens every fourth pixel row.
            _scan = new Texture2D(1, 4, TextureFormat.RGBA32, false) { filterMode = FilterMode.Point };
            _scan.SetPixels32(new[]
            {
                new Color32(0, 0, 0, 40), new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 0), new Color32(0, 0, 0, 0)
            });
            _scan.Apply();
        }

        void Styles()
        {
            // Font size is 24 px at 1080 px screen height, scaled linearly and never below 12. At
            // 720 px it is 16.
            int px = Mathf.Max(12, Mathf.RoundToInt(Screen.height / 1080f * 24f));
            // GUI.skin can only be read inside OnGUI, so styles are built there, and rebuilt only
            // when the screen height changes the font size.
            if (_style != null && _style.fontSize == px) return;
            _style = new GUIStyle(GUI.skin.label) { fontSize = px, fontStyle = FontStyle.Bold, richText = false };
            _style.normal.textColor = Color.white;
            // Double-size centred style for the lost-link message.
            _big = new GUIStyle(_style) { fontSize = px * 2, alignment = TextAnchor.MiddleCenter };
            // Smaller style anchored at the bottom centre, used for the long help line.
            _small = new GUIStyle(_style) { fontSize = Mathf.RoundToInt(px * 0.7f), alignment = TextAnchor.LowerCenter };
        }

        /// <summary>
        /// level is the base opacity of the static. tear is the chance that any one row becomes a
        /// bright tear band.
        /// </summary>
        void FillNoise(float level, float tear)
        {
            float t = Time.time;
            for (int y = 0; y < NoiseH; y++)
            {
                // a tear is a horizontal band of hot noise: its own value and its
                // own alpha, not a recoloured piece of the background
                float jitter = Mathf.Max(0, Mathf.Sin(y * 0.11f + t * 9f)) * 0.25f;
                // Each row is tested on its own. With the idle tear of 0.002 over 108 rows, about
                // 0.2 rows tear per frame.
                bool isTear = _rng.NextDouble() < tear;
                // jitter adds up to 25% of level in bands that scroll with time. A tear row adds
                // 0.5 on top, and the result is clamped to 1.
                float a = Mathf.Clamp01(level + jitter * level + (isTear ? 0.5f : 0f));
                for (int x = 0; x < NoiseW; x++)
                {
                    int l = _rng.Next(256);
                    // Ordinary pixels get alpha a*(120..247), rising with brightness. Tear pixels
                    // use the full a*255. Example: a=0.04 and l=200 give (120+100)*0.04=8.8, so
                    // alpha 8.
                    byte alpha = (byte)(a * (isTear ? 255 : 120 + (l >> 1)));
                    _px[y * NoiseW + x] = new Color32((byte)l, (byte)l, (byte)l, alpha);
                }
            }
            _noise.SetPixels32(_px);
            _noise.Apply(false);
        }

        void OnGUI()
        {
            // Layout and input events skip drawing, so the noise is regenerated once per frame
            // instead of once per GUI event.
            if (Event.current.type != EventType.Repaint) return;
            if (!FpvSession.CameraActive) return;
            Styles();

            var f = FpvSession.Flight;
            if (f != _lastFlight)
            {
                _lastFlight = f;
                // The help line shows for 8 seconds with each new non-null flight. A change to
                // null only records it.
                if (f) _helpUntil = Time.time + 8f;
            }

            float w = Screen.width, h = Screen.height;
            var full = new Rect(0, 0, w, h);

            GUI.color = Color.white;
            GUI.DrawTexture(full, _vignette);
            // The texture coordinates repeat the 4-texel strip h/4 times, one texel per screen
            // row.
            GUI.DrawTextureWithTexCoords(full, _scan, new Rect(0, 0, 1, h / 4f));

            // degrade with the current link instead of popping: static and tearing
            // creep in as signal drops, and everything clears up on its own when it
            // recovers. The static transition keeps its own floor while it plays out.
            float level = 0.04f, tear = 0.002f;
            if (FpvSession.Linked)
            {
                // Static rises as the signal falls below 0.8 and reaches full at 0.05. Example:
                // Signal 0.5 gives floor 0.4, level 0.04+0.16*0.85=0.176 and tear
                // 0.002+0.032=0.034.
                float floor = Mathf.Clamp01((0.8f - f.Signal) / 0.75f);
                level += floor * floor * 0.85f;
                tear += floor * 0.08f;
            }
            if (FpvSession.ShowingStatic)
            {
                float since = Time.time - FpvSession.StaticStart;
                bool lost = !FpvSession.Linked;
                // While linked, the transition fades from full static to the signal-based level
                // over 0.45 s. The Max keeps a weak signal from being hidden. With no link, static
                // is full with heavy tearing.
                level = lost ? 1f : Mathf.Max(level, 1f - since / 0.45f);
                tear = lost ? 0.3f : tear;
            }
            FillNoise(level, tear);
            GUI.DrawTexture(full, _noise);

            // Without a link no OSD is drawn, only the blinking reason text.
            if (!FpvSession.Linked)
            {
                if (LostBlink())
                    Shadowed(new Rect(0, h * 0.42f, w, h * 0.16f), FpvSession.LostReason ?? "NO SIGNAL", _big);
                return;
            }

            DrawOsd(f, w, h);
        }

        /// <summary>
        /// True for 0.42 s of every 0.6 s cycle, so blinking text is visible 70% of the time.
        /// </summary>
        static bool LostBlink() => Mathf.Repeat(Time.time, 0.6f) < 0.42f;

        void DrawOsd(DroneFlight f, float w, float h)
        {
            // Margin is 5% of screen height. Rows are spaced at 1.25 times the font size.
            float m = h * 0.05f, line = _style.fontSize * 1.25f;

            var vel = f.Body.linearVelocity;
            // Speed in m/s times 3.6 gives km/h.
            float kmh = vel.magnitude * 3.6f;
            float alt = f.transform.position.y - f.Home.y;
            float dist = Vector3.Distance(f.transform.position, f.Home);
            // Signal 0..1 is shown as a two-digit 0..99 reading.
            int rssi = Mathf.RoundToInt(f.Signal * 99f);

            // Per-unit voltage runs from 3.3 when empty to 4.2 when full, along a curve. It drops
            // by up to 0.25 at full throttle and is then multiplied by 6. Example: battery 0.5,
            // throttle 0.5: 0.5^0.6≈0.66, 3.3+0.59=3.89, minus 0.125 gives 3.77, times 6 ≈ 22.6 V.
            float volts = 3.3f + 0.9f * Mathf.Pow(Mathf.Clamp01(f.Battery), 0.6f);
            volts -= f.Throttle * 0.25f;
            volts *= 6f;
            // Used charge out of 1800. A battery of 0.25 shows 1350.
            int capacity = Mathf.RoundToInt((1f - f.Battery) * 1800f);
            // Whole seconds, printed as minutes:seconds, for example 75 becomes 1:15.
            int t = Mathf.FloorToInt(f.FlightTime);

            // Copies of the shared style that differ only in alignment. They are rebuilt on every
            // repaint.
            var left = new GUIStyle(_style) { alignment = TextAnchor.UpperLeft };
            var right = new GUIStyle(_style) { alignment = TextAnchor.UpperRight };
            Shadowed(new Rect(m, m, w, line), DroneFlight.ModeName(f.Mode), left);
            Shadowed(new Rect(m, m + line, w, line), f.Armed ? "FUSE ARMED" : "FUSE SAFE", left,
                f.Armed ? new Color(1f, 0.35f, 0.25f) : Color.white);
            Shadowed(new Rect(m, m + line * 2, w, line), $"{t / 60}:{t % 60:00}", left);

            // Right-column rectangles end at w-m, so right-aligned text keeps the same margin as
            // the left column.
            Shadowed(new Rect(0, m, w - m, line), $"RSSI {rssi:00}", right,
                rssi < 35 ? new Color(1f, 0.4f, 0.3f) : Color.white);
            Shadowed(new Rect(0, m + line, w - m, line), $"HOME {dist:0}M", right);
            if (f.Chase) Shadowed(new Rect(0, m + line * 2, w - m, line), "CHASE CAM", right);

            Shadowed(new Rect(m, h - m - line * 2, w, line), $"{volts:0.0}V", left,
                f.Battery < 0.2f ? new Color(1f, 0.4f, 0.3f) : Color.white);
            Shadowed(new Rect(m, h - m - line, w, line), $"{capacity}MAH", left);
            Shadowed(new Rect(0, h - m - line * 2, w - m, line), $"{kmh:0} KM/H", right);
            Shadowed(new Rect(0, h - m - line, w - m, line), $"ALT {alt:0.0}M", right);
            var center = new GUIStyle(_style) { alignment = TextAnchor.LowerCenter };
            Shadowed(new Rect(0, h - m - line, w, line), $"THR {Mathf.RoundToInt(f.Throttle * 100)}", center);

            // flashes only, like a low-battery beep; the boot-up help is the one
            // line that stays on screen
            string warn = null;
            // Low battery takes precedence. A weak signal is only reported when the battery is not
            // low.
            if (f.Battery < 0.2f) warn = "LOW BATTERY";
            else if (f.Signal < 0.35f) warn = "WEAK SIGNAL";
            if (warn != null && LostBlink())
                Shadowed(new Rect(0, h * 0.66f, w, line), warn, center, new Color(1f, 0.4f, 0.3f));

            if (Time.time < _helpUntil)
            {
                // Help text follows the mode. Any non-Assist mode shows the acro text when f.Acro
                // is set, otherwise the angle text.
                string help = f.Mode == FlightMode.Assist
                    ? "ASSIST: mouse look · W fly to crosshair · S back · A/D strafe · Space/Ctrl up/down · Shift fast · LMB detonate · T mode · V chase · E disconnect"
                    : f.Acro
                        ? "ACRO: mouse pitch/roll · A/D yaw · W/S throttle · Shift punch · LMB detonate · T mode · V chase · E disconnect"
                        : "ANGLE: W/S/A/D tilt · mouse yaw/camera · Space/Ctrl up/down · Shift boost · LMB detonate · T mode · V chase · E disconnect";
                Shadowed(new Rect(0, h - m - line * 3.2f, w, line), help, _small);
            }

            // crosshair, plus an artificial horizon unless the chase cam is on
            float cx = w / 2f, cy = h / 2f, sz = h * 0.012f;
            GUI.color = new Color(1, 1, 1, 0.9f);
            GUI.DrawTexture(new Rect(cx - sz * 2.2f, cy - 1, sz * 1.6f, 2), _white);
            GUI.DrawTexture(new Rect(cx + sz * 0.6f, cy - 1, sz * 1.6f, 2), _white);
            GUI.DrawTexture(new Rect(cx - 1, cy - sz * 0.6f, 2, sz * 1.2f), _white);
            if (!f.Chase)
            {
                // The horizon comes from the camera's orientation. The camera position is
                // discarded.
                FpvSession.CameraPose(out _, out var ang);
                var fwd = ang * Vector3.forward;
                var rightAxis = ang * Vector3.right;
                var up = ang * Vector3.up;
                // Pitch is the angle of the forward vector above the horizontal plane. Roll
                // compares how far the right axis and the up axis point upward.
                float pitch = Mathf.Asin(Mathf.Clamp(fwd.y, -1f, 1f)) * Mathf.Rad2Deg;
                float roll = Mathf.Atan2(rightAxis.y, up.y) * Mathf.Rad2Deg;
                // Pixels per degree are screen height divided by the configured Fov. The horizon
                // offset is clamped to 35% of the height either way.
                float pxPerDeg = h / Cfg.Fov.Value;
                float dy = Mathf.Clamp(pitch * pxPerDeg, -h * 0.35f, h * 0.35f);
                // RotateAroundPivot changes GUI.matrix. The saved matrix is restored afterwards so
                // that later draws are not rotated.
                var saved = GUI.matrix;
                GUIUtility.RotateAroundPivot(roll, new Vector2(cx, cy));
                float g = w * 0.11f;
                // Two bars, each 0.75g long, leave a 0.5g gap around the centre line.
                GUI.DrawTexture(new Rect(cx - g, cy + dy - 1, g * 0.75f, 2), _white);
                GUI.DrawTexture(new Rect(cx + g * 0.25f, cy + dy - 1, g * 0.75f, 2), _white);
                GUI.matrix = saved;
            }
            GUI.color = Color.white;
        }

        /// <summary>
        /// Draws the text in 85%-opaque black offset 2 px down and right, then in the given colour
        /// or white. The style's own colour is restored, because the same style objects are reused
        /// by every caller.
        /// </summary>
        void Shadowed(Rect r, string text, GUIStyle style, Color? color = null)
        {
            var prev = style.normal.textColor;
            style.normal.textColor = new Color(0, 0, 0, 0.85f);
            GUI.Label(new Rect(r.x + 2, r.y + 2, r.width, r.height), text, style);
            style.normal.textColor = color ?? Color.white;
            GUI.Label(r, text, style);
            style.normal.textColor = prev;
        }

    }
}
