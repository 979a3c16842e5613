/*
 * Lets the local player fly a simulated FPV quadcopter while the character stays in place. Awake
 * binds the configuration and applies every Harmony patch class in the assembly. Update then calls
 * Drone.Tick once per frame, and Tick reads the gamepad or keyboard, integrates the flight in
 * small substeps, handles crashes, battery and range, and paints the OSD. While Drone.Flying is
 * set, the patches move the game camera to the drone, keep the character still, and zero the
 * game's gamepad button and stick reads. All flight state lives in static fields of Drone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.InputSystem;

namespace Elrivia.FpvDrone
{
    internal static class Log
    {
        /// <summary>
        /// Only the first Bind takes effect. Until Bind runs, Info and Warn do nothing.
        /// </summary>
        private static BepInEx.Logging.ManualLogSource _s; internal static void Bind(BepInEx.Logging.ManualLogSource s){ if(_s==null) _s=s; }
        internal static void Info(string m){ _s?.LogInfo(m); } internal static void Warn(string m){ _s?.LogWarning(m); }
    }

    [BepInPlugin(Guid, "FpvDrone", "1.0.0")]
    public class Plugin : BaseUnityPlugin
    {
        public const string Guid = "elrivia.fpvdrone";
        internal static ConfigEntry<KeyCode> LaunchKey, SettingsKey;
        internal static ConfigEntry<float> MaxRate, Expo, ThrustG, Drag, CamTilt, Fov, Range, BatteryMinutes, Deadzone, AngleMax;
        internal static ConfigEntry<bool> HideHud, InvertPitch;

        private void Awake()
        {
            Log.Bind(Logger);
            // Every entry is read through .Value each time it is used, so a changed value applies
            // from the next frame on.
            LaunchKey = Config.Bind("Controls", "LaunchKey", KeyCode.Home, "Keyboard key to launch / land the drone (Valheim uses every gamepad button, so launching is keyboard only).");
            SettingsKey = Config.Bind("Controls", "SettingsKey", KeyCode.End, "Opens the drone settings panel (sliders for sensitivity, thrust, camera).");
            Deadzone = Config.Bind("Controls", "Deadzone", 0.06f, "Stick deadzone.");
            InvertPitch = Config.Bind("Controls", "InvertPitch", false, "Pull back to dive instead of push forward.");
            MaxRate = Config.Bind("Rates", "MaxRate", 670f, "Acro: rotation rate at full stick, degrees per second.");
            Expo = Config.Bind("Rates", "Expo", 0.45f, "0 = linear sticks, 1 = very soft around the centre.");
            AngleMax = Config.Bind("Rates", "AngleModeMaxTilt", 45f, "Angle mode: tilt at full stick, degrees.");
            ThrustG = Config.Bind("Physics", "ThrustG", 4f, "Thrust at full throttle, in g (1 = just hovers).");
            Drag = Config.Bind("Physics", "Drag", 0.011f, "Air drag (higher = lower top speed).");
            CamTilt = Config.Bind("Camera", "UptiltDegrees", 25f, "Camera tilted up from the frame, like a real FPV quad.");
            Fov = Config.Bind("Camera", "Fov", 105f, "Field of view while flying.");
            HideHud = Config.Bind("Camera", "HideHud", true, "Hide the game HUD while flying.");
            Range = Config.Bind("Flight", "RangeMeters", 230f, "Signal range from your character (the world only streams around you).");
            BatteryMinutes = Config.Bind("Flight", "BatteryMinutes", 5f, "Flight time per launch.");

            // Each type is patched on its own, so a failing patch class only logs a warning and
            // the rest still apply. Guid doubles as the Harmony id.
            var h = new Harmony(Guid);
            foreach (var t in typeof(Plugin).Assembly.GetTypes())
                try { h.CreateClassProcessor(t).Patch(); } catch (Exception e) { Log.Warn("patch " + t.Name + " failed: " + e.GetBaseException().Message); }
            Log.Info("ready: press " + LaunchKey.Value + " to fly");
        }

        private void Update() { Drone.Tick(Time.deltaTime); }
    }

    internal static class Drone
    {
        /// <summary>
        /// Read by the Harmony patches to decide whether camera and input overrides apply.
        /// </summary>
        internal static bool Flying;
        static Vector3 _pos, _vel;
        static Quaternion _rot;
        static bool _angleMode;
        static bool _crashed;
        static float _battery, _crashTimer, _throttle;
        static string _crashText;
        /// <summary>
        /// -1 means no field of view is saved. ApplyCamera records the camera's value on the first
        /// flying frame, and Land restores and clears it.
        /// </summary>
        static float _savedFov = -1f;
        /// <summary>
        /// Radius of the sphere swept against colliders in Step.
        /// </summary>
        const float Radius = 0.18f;
        /// <summary>
        /// Collision layer mask, built on the first launch.
        /// </summary>
        static int _mask;

        internal static Vector3 CamPos { get { return _pos; } }
        /// <summary>
        /// A negative rotation about x pitches the view up, so the camera looks CamTilt degrees
        /// above the frame's nose, as on an uptilted FPV camera.
        /// </summary>
        internal static Quaternion CamRot { get { return _rot * Quaternion.Euler(-Plugin.CamTilt.Value, 0, 0); } }

        internal static void Tick(float dt)
        {
            var player = Player.m_localPlayer;
            if (player == null)
            {
                // With no local player, flight ends so the camera and HUD are returned.
                if (Flying) Land();
                return;
            }
            var pad = Gamepad.current;

            // Settings toggle works with or without the drone.
            bool menuUp = Console.IsVisible() || (Chat.instance != null && Chat.instance.HasFocus());
            if (!menuUp && Input.GetKeyDown(Plugin.SettingsKey.Value)) Settings.Toggle();
            // While the settings panel is open, Tick returns before any flight logic, so the drone
            // freezes. Escape then closes the panel instead of landing.
            if (Settings.Open) { if (Input.GetKeyDown(KeyCode.Escape)) Settings.Close(); return; }

            if (Input.GetKeyDown(Plugin.LaunchKey.Value) && !menuUp)
            {
                if (Flying) Land(); else Launch(player);
            }
            if (!Flying) return;
            // Escape ends the flight outright. The east face button instead respawns the drone
            // beside the player with a full battery.
            if (Input.GetKeyDown(KeyCode.Escape)) { Land(); return; }
            if (pad != null && pad.buttonEast.wasPressedThisFrame) { Reset(player, "RESET"); return; }
            if (pad != null && pad.buttonNorth.wasPressedThisFrame) _angleMode = !_angleMode;

            // After a crash, physics is skipped and the battery does not drain. The OSD shows the
            // crash text until the 1.6 s timer runs out, then the drone resets.
            if (_crashed)
            {
                _crashTimer -= dt;
                if (_crashTimer <= 0) Reset(player, null); // recover at your feet
                Osd.Paint(_pos, _vel, player, _throttle, _battery, _angleMode, _crashText, pad != null);
                return;
            }

            // Controls: thumbsticks always (mouse never moves the drone), keyboard mirror so it works with no pad at all.
            float throttle, yaw, pitch, roll;
            if (pad != null)
            {
                throttle = pad.rightTrigger.ReadValue();          // RT   throttle 0..1
                yaw = Dz(pad.leftStick.x.ReadValue());             // left stick, horizontal: yaw
                pitch = Dz(pad.rightStick.y.ReadValue());          // right stick, vertical: pitch
                roll = Dz(pad.rightStick.x.ReadValue());           // right stick, horizontal: roll
            }
            else
            {
                // Keyboard throttle is binary: full throttle, 35%, or zero.
                throttle = Input.GetKey(KeyCode.Space) ? 1f : (Input.GetKey(KeyCode.LeftShift) ? 0.35f : 0f);
                pitch = (Input.GetKey(KeyCode.W) ? 1 : 0) - (Input.GetKey(KeyCode.S) ? 1 : 0);
                roll = (Input.GetKey(KeyCode.D) ? 1 : 0) - (Input.GetKey(KeyCode.A) ? 1 : 0);
                yaw = (Input.GetKey(KeyCode.E) ? 1 : 0) - (Input.GetKey(KeyCode.Q) ? 1 : 0);
            }
            if (Plugin.InvertPitch.Value) pitch = -pitch;
            _throttle = throttle;

            // substeps so high speed can't tunnel through walls
            int n = Mathf.Clamp(Mathf.CeilToInt(dt / 0.004f), 1, 20);
            float h = dt / n;
            for (int i = 0; i < n && !_crashed; i++) Step(h, throttle, yaw, pitch, roll, player);

            // The battery drains by the whole frame time after the substeps run. Range is checked
            // against the character's current position.
            _battery -= dt;
            if (_battery <= 0) Crash("BATTERY EMPTY");
            if (Vector3.Distance(_pos, player.transform.position) > Plugin.Range.Value) Crash("SIGNAL LOST");
            Osd.Paint(_pos, _vel, player, throttle, _battery, _angleMode, _crashed ? _crashText : null, pad != null);
        }

        static void Step(float h, float thr, float yaw, float pitch, float roll, Player p)
        {
            if (_angleMode)
            {
                // Yaw turns the frame about world up at the stick rate; the heading below then
                // comes from the frame's forward axis flattened to the horizontal.
                _rot = Quaternion.Euler(0, Rate(yaw) * h, 0) * _rot;
                Vector3 fwd = Vector3.ProjectOnPlane(_rot * Vector3.forward, Vector3.up);
                // Near vertical the flattened forward is almost zero, so the up axis gives the
                // heading instead: as it is with the nose down, reversed with the nose up.
                if (fwd.sqrMagnitude < 0.01f) fwd = Vector3.ProjectOnPlane(_rot * Vector3.up, Vector3.up) * -Mathf.Sign((_rot * Vector3.forward).y);
                Quaternion target = Quaternion.LookRotation(fwd.normalized, Vector3.up)
                    * Quaternion.Euler(pitch * Plugin.AngleMax.Value, 0, -roll * Plugin.AngleMax.Value);
                // The factor 1 − e^(−10h) makes the catch-up rate independent of step size. At h =
                // 0.004 each substep closes about 3.9% of the gap to the target attitude.
                _rot = Quaternion.Slerp(_rot, target, 1f - Mathf.Exp(-10f * h));
            }
            else
            {
                // Acro rates are applied in the body frame by multiplying on the right. Roll is
                // negated so that a positive stick banks right rather than following Unity's
                // positive z rotation.
                _rot = _rot * Quaternion.Euler(Rate(pitch) * h, Rate(yaw) * h, -Rate(roll) * h);
            }
            // Renormalising keeps repeated multiplications from drifting the quaternion off unit
            // length.
            _rot = Quaternion.Normalize(_rot);

            // Thrust points along the frame's up axis. With ThrustG = 4, a throttle of 0.25
            // exactly cancels gravity, so the drone hovers.
            Vector3 acc = _rot * Vector3.up * (Plugin.ThrustG.Value * 9.81f * thr) + Vector3.down * 9.81f;
            // Drag grows with the square of speed. At 30 m/s and Drag 0.011 it slows the drone by
            // 900 × 0.011 = 9.9 m/s².
            acc -= _vel * _vel.magnitude * Plugin.Drag.Value;
            _vel += acc * h;
            Vector3 move = _vel * h;
            float d = move.magnitude;
            // A sphere swept along this substep's motion finds the first collider in the way on
            // the masked layers. Trigger colliders are ignored.
            if (d > 1e-5f && Physics.SphereCast(_pos, Radius, move / d, out RaycastHit hit, d, _mask, QueryTriggerInteraction.Ignore))
            {
                // Hits above 7 m/s crash the drone 2 cm short of the contact. Slower hits stop at
                // the contact, nudge 1 cm out along the normal, and keep 60% of the velocity along
                // the surface. Either way the water check is skipped for this substep.
                if (_vel.magnitude > 7f) { _pos += move.normalized * Mathf.Max(0, hit.distance - 0.02f); Crash("CRASHED"); }
                else { _pos += move.normalized * Mathf.Max(0, hit.distance - 0.02f) + hit.normal * 0.01f; _vel = Vector3.ProjectOnPlane(_vel, hit.normal) * 0.6f; }
                return;
            }
            _pos += move;
            // If ZoneSystem is absent, a water level of 30 is assumed.
            float water = ZoneSystem.instance != null ? ZoneSystem.instance.m_waterLevel : 30f;
            if (_pos.y < water - 0.1f) Crash("IN THE WATER");
        }

        /// <summary>
        /// Values inside the deadzone read 0, and the rest are rescaled to reach ±1 at full
        /// deflection. With d = 0.06, an input of 0.5 gives 0.44 / 0.94 ≈ 0.47.
        /// </summary>
        static float Dz(float v) { float d = Plugin.Deadzone.Value; return Mathf.Abs(v) < d ? 0 : Mathf.Sign(v) * (Mathf.Abs(v) - d) / (1f - d); }
        /// <summary>
        /// Blends a cubic and a linear curve by expo. With e = 0.45, half stick gives 0.45 × 0.125
        /// + 0.55 × 0.5 ≈ 0.33, or about 222°/s at 670. Full stick always gives MaxRate.
        /// </summary>
        static float Rate(float s) { float e = Mathf.Clamp01(Plugin.Expo.Value); return Plugin.MaxRate.Value * (e * s * s * s + (1f - e) * s); }

        static void Launch(Player p)
        {
            if (_mask == 0)
                _mask = LayerMask.GetMask("Default", "static_solid", "terrain", "piece", "Default_small", "vehicle", "character", "character_net", "tree", "rock");
            Flying = true;
            _angleMode = false;
            // The game HUD is hidden only if configured. Land re-enables it either way.
            if (Plugin.HideHud.Value && Hud.instance != null) Hud.instance.m_rootObject.SetActive(false);
            Reset(p, null);
            Osd.Show(true);
            Log.Info("drone launched");
        }

        internal static void Land()
        {
            Flying = false;
            _crashed = false;
            if (Hud.instance != null) Hud.instance.m_rootObject.SetActive(true);
            var cam = GameCamera.instance != null ? GameCamera.instance.GetComponent<Camera>() : null;
            // Restores the field of view only if ApplyCamera saved one during this flight.
            if (cam != null && _savedFov > 0) cam.fieldOfView = _savedFov;
            _savedFov = -1;
            Osd.Show(false);
            Log.Info("drone landed");
        }

        static void Reset(Player p, string why)
        {
            // The drone spawns 1.8 m above the character and 1.2 m ahead of its horizontal facing.
            // It starts level and still, with a full battery.
            Vector3 fwd = Vector3.ProjectOnPlane(p.transform.forward, Vector3.up).normalized;
            _pos = p.transform.position + Vector3.up * 1.8f + fwd * 1.2f;
            _rot = Quaternion.LookRotation(fwd, Vector3.up);
            _vel = Vector3.zero;
            _crashed = false;
            _battery = Plugin.BatteryMinutes.Value * 60f;
            if (why != null) Log.Info(why);
        }

        static void Crash(string why)
        {
            // Only the first cause per crash is kept, so a later check in the same frame cannot
            // overwrite the text or restart the timer.
            if (_crashed) return;
            _crashed = true;
            _crashText = why;
            _crashTimer = 1.6f;
            _vel = Vector3.zero;
        }

        internal static void ApplyCamera(Camera cam)
        {
            // The game's field of view is saved only once per flight. Later frames keep the stored
            // value rather than the overridden one.
            if (_savedFov < 0) _savedFov = cam.fieldOfView;
            cam.transform.SetPositionAndRotation(CamPos, CamRot);
            cam.fieldOfView = Plugin.Fov.Value;
        }
    }

    // ---- patches ----

    [HarmonyPatch(typeof(GameCamera), "LateUpdate")]
    internal static class CameraFollowsDrone
    {
        /// <summary>
        /// Runs after the game's own camera LateUpdate, so the drone pose overrides whatever
        /// placement the game computed that frame.
        /// </summary>
        static void Postfix(GameCamera __instance)
        {
            if (!Drone.Flying) return;
            var cam = __instance.GetComponent<Camera>();
            if (cam != null) Drone.ApplyCamera(cam);
            else __instance.transform.SetPositionAndRotation(Drone.CamPos, Drone.CamRot);
        }
    }

    // Valheim's movement uses ZInput.GetButton, so the gamepad decides whether the character walks.
    // Blank its button reads (but not its menus), and report a still character.
    [HarmonyPatch(typeof(Player), "TakeInput")]
    internal static class PlayerStill
    {
        /// <summary>
        /// Reporting no input taken keeps the character from acting on controls while flying.
        /// </summary>
        static void Postfix(ref bool __result) { if (Drone.Flying) __result = false; }
    }
    [HarmonyPatch]
    internal static class MuteValheimGamepad
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // Targets every static, non-generic bool method of ZInput whose name starts with
            // GetButton or GetJoy.
            return AccessTools.GetDeclaredMethods(typeof(ZInput)).Where(m => m.IsStatic && m.ReturnType == typeof(bool) && !m.IsGenericMethod
                && (m.Name.StartsWith("GetButton") || m.Name.StartsWith("GetJoy")));
        }
        static bool Prefix(MethodBase __originalMethod, object[] __args, ref bool __result)
        {
            if (!Drone.Flying) return true;
            // A call whose first argument is a string containing "Menu" passes through to the
            // game.
            if (__args.Length > 0 && __args[0] is string s && s.Contains("Menu")) return true; // keep the menu button working
            __result = false;
            return false;
        }
    }
    [HarmonyPatch]
    internal static class MuteValheimSticks
    {
        static IEnumerable<MethodBase> TargetMethods()
        {
            // The float-returning GetJoy methods of ZInput read as 0 while flying, so the
            // character's stick axes stay neutral.
            return AccessTools.GetDeclaredMethods(typeof(ZInput)).Where(m => m.IsStatic && m.ReturnType == typeof(float) && !m.IsGenericMethod && m.Name.StartsWith("GetJoy"));
        }
        static bool Prefix(ref float __result) { if (!Drone.Flying) return true; __result = 0f; return false; }
    }
}
