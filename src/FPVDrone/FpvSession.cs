/*
 * Binds the mod's settings and runs the local pilot's link. TryLaunch takes a drone from the
 * inventory, spawns the flight object and raises a pilot flag, while Disconnect, LinkLost and
 * Forget end the link and start a timed static screen. Linked and ShowingStatic together form
 * CameraActive, which the Harmony postfixes read every frame to swallow player input, hide the HUD
 * and replace the game camera's pose. CameraPose works out that pose from the drone in chase,
 * assist or mounted view and caches it, so after the link drops the camera stays frozen on the
 * last drone frame while static shows.
 */
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace FPVDrone
{
    /// <summary>
    /// These entries stay null until Bind is called from the plugin's Awake, so reading any Value
    /// before then hits a null entry.
    /// </summary>
    internal static class Cfg
    {
        // Items
        internal static ConfigEntry<float> DroneWeight;
        internal static ConfigEntry<float> RemoteWeight;
        internal static ConfigEntry<string> DroneRecipe;
        internal static ConfigEntry<string> DroneStation;
        internal static ConfigEntry<string> RemoteRecipe;
        internal static ConfigEntry<string> RemoteStation;
        internal static ConfigEntry<int> DroneStationLevel;
        internal static ConfigEntry<int> RemoteStationLevel;

        // Flight
        internal static ConfigEntry<FlightMode> StartMode;
        internal static ConfigEntry<float> ThrustToWeight;
        internal static ConfigEntry<float> TopSpeed;
        internal static ConfigEntry<float> AcroRate;
        internal static ConfigEntry<float> YawRate;
        internal static ConfigEntry<float> MaxTilt;
        internal static ConfigEntry<float> MouseSens;
        internal static ConfigEntry<bool> InvertMouseY;
        internal static ConfigEntry<float> UptiltAcro;
        internal static ConfigEntry<float> UptiltAngle;
        internal static ConfigEntry<float> Fov;
        internal static ConfigEntry<float> BatterySeconds;
        internal static ConfigEntry<float> SignalRange;
        internal static ConfigEntry<float> MotorVolume;

        // Warhead
        internal static ConfigEntry<float> BlastRadius;
        internal static ConfigEntry<float> BlastDamage;
        internal static ConfigEntry<float> BlastChop;
        internal static ConfigEntry<float> FuseSpeed;
        internal static ConfigEntry<float> ArmDistance;
        internal static ConfigEntry<bool> ProximityFuse;
        internal static ConfigEntry<string> VanillaExplosion;

        // Keys
        internal static ConfigEntry<KeyCode> KeyMode;
        internal static ConfigEntry<KeyCode> KeyExit;
        internal static ConfigEntry<KeyCode> KeyChase;
        internal static ConfigEntry<KeyCode> KeyDetonate;

        // Pilot
        internal static ConfigEntry<PilotStance> Stance;
        internal static ConfigEntry<Vector3> HoldOffset;
        internal static ConfigEntry<float> HoldTilt;
        internal static ConfigEntry<float> RemoteScale;

        /// <summary>
        /// Entries are stored under their section and key strings, which do not always match the
        /// field name (MaxTilt is saved as AngleMaxTilt, FuseSpeed as ImpactFuseSpeed). Renaming a
        /// key string therefore makes the saved value fall back to the default.
        /// </summary>
        internal static void Bind(ConfigFile c)
        {
            DroneWeight = c.Bind("Items", "DroneWeight", 4f, "Weight of one FPV drone in the inventory.");
            RemoteWeight = c.Bind("Items", "RemoteWeight", 1f, "Weight of the radio remote.");
            DroneRecipe = c.Bind("Items", "DroneRecipe",
                "Bronze:2,FineWood:4,Resin:6,LeatherScraps:2,SurtlingCore:2",
                "Drone recipe, Item:Amount separated by commas (prefab names).");
            DroneStation = c.Bind("Items", "DroneStation", "forge",
                "Crafting station for the drone (forge, piece_workbench, ... or empty for none).");
            DroneStationLevel = c.Bind("Items", "DroneStationLevel", 1, "Required station level for the drone.");
            RemoteRecipe = c.Bind("Items", "RemoteRecipe",
                "Bronze:1,Wood:2,Resin:4,SurtlingCore:1",
                "Remote recipe, Item:Amount separated by commas (prefab names).");
            RemoteStation = c.Bind("Items", "RemoteStation", "piece_workbench", "Crafting station for the remote.");
            RemoteStationLevel = c.Bind("Items", "RemoteStationLevel", 2, "Required station level for the remote.");

            StartMode = c.Bind("Flight", "StartMode", FlightMode.Assist,
                "Mode at launch: Assist (mouse look, W flies to the crosshair), Angle (self-level tilt) or Acro " +
                "(rates). T cycles in flight.");
            ThrustToWeight = c.Bind("Flight", "ThrustToWeight", 4.5f,
                "Full-throttle thrust divided by weight. Racing quads are 8-12, a loaded kamikaze 3-5.");
            TopSpeed = c.Bind("Flight", "TopSpeed", 38f, "Terminal speed in m/s at full thrust (sets the air drag).");
            AcroRate = c.Bind("Flight", "AcroRate", 600f, "Max pitch/roll rate in ACRO, deg/s.");
            YawRate = c.Bind("Flight", "YawRate", 280f, "Max yaw rate, deg/s.");
            MaxTilt = c.Bind("Flight", "AngleMaxTilt", 55f, "Max tilt in ANGLE mode, degrees (boost allows +20).");
            MouseSens = c.Bind("Flight", "MouseSensitivity", 1f, "Multiplier on top of the game's own mouse sensitivity.");
            InvertMouseY = c.Bind("Flight", "InvertMouseY", false, "Invert mouse pitch.");
            UptiltAcro = c.Bind("Flight", "CameraUptiltAcro", 25f, "FPV camera uptilt in ACRO, degrees.");
            UptiltAngle = c.Bind("Flight", "CameraUptiltAngle", 0f, "FPV camera uptilt in ANGLE, degrees.");
            Fov = c.Bind("Flight", "FieldOfView", 95f, "Vertical field of view of the FPV camera.");
            BatterySeconds = c.Bind("Flight", "BatterySeconds", 240f, "Flight time at hover throttle, seconds.");
            SignalRange = c.Bind("Flight", "SignalRange", 220f, "Max video/control range in metres (static starts at 60%).");
            MotorVolume = c.Bind("Flight", "MotorVolume", 0.8f, "Motor sound volume.");

            BlastRadius = c.Bind("Warhead", "BlastRadius", 7f, "Explosion radius, metres.");
            BlastDamage = c.Bind("Warhead", "BlastDamage", 320f,
                "Damage at the centre (blunt + fire + pierce shrapnel), falls off with distance.");
            BlastChop = c.Bind("Warhead", "BlastChopPickaxe", 120f, "Chop/pickaxe damage at the centre (trees, rocks).");
            FuseSpeed = c.Bind("Warhead", "ImpactFuseSpeed", 4f, "Impact speed (m/s) that sets off the warhead.");
            ArmDistance = c.Bind("Warhead", "ArmDistance", 6f, "The fuse arms this far from the pilot.");
            ProximityFuse = c.Bind("Warhead", "ProximityFuse", true, "Detonate when flying into a creature or player.");
            VanillaExplosion = c.Bind("Warhead", "VanillaEffectPrefab", "",
                "Vanilla effect prefab spawned with the blast. Empty = pick one automatically " +
                "(see the log for candidates).");

            KeyMode = c.Bind("Keys", "ToggleFlightMode", KeyCode.T, "Switch ANGLE / ACRO.");
            KeyExit = c.Bind("Keys", "Disconnect", KeyCode.E, "Drop the link: motors stop, view returns to the pilot.");
            KeyChase = c.Bind("Keys", "ChaseCamera", KeyCode.V, "Toggle FPV / third person chase view.");
            KeyDetonate = c.Bind("Keys", "Detonate", KeyCode.Mouse0, "Detonate the warhead.");

            Stance = c.Bind("Pilot", "Stance", PilotStance.Crouch, "Pilot body pose while flying.");
            HoldOffset = c.Bind("Pilot", "RemoteOffset", new Vector3(0f, -0.20f, 0.36f),
                "Remote position in front of the chest (right, up, forward), metres.");
            HoldTilt = c.Bind("Pilot", "RemoteTilt", 40f, "How far the remote face is tilted toward the eyes, degrees.");
            RemoteScale = c.Bind("Pilot", "RemoteScale", 1.15f, "Remote model scale.");
        }
    }

    /// <summary>Owns the camera takeover while linked and feeds the in-flight HUD.</summary>
    internal static class FpvSession
    {
        /// <summary>
        /// This is the drone this client pilots. It stays set after Unlink, until Forget clears it
        /// for that same object.
        /// </summary>
        internal static DroneFlight Flight;
        internal static string LostReason;
        /// <summary>
        /// StaticStart and StaticUntil bound the static-screen window in Time.time seconds.
        /// </summary>
        internal static float StaticUntil;
        internal static float StaticStart;

        private static Vector3 _lastCamPos;
        private static Quaternion _lastCamRot;
        /// <summary>
        /// This is the earliest Time.time at which another launch attempt is accepted.
        /// </summary>
        private static float _nextLaunch;
        /// <summary>
        /// This is the player who launched, kept so the pilot flag and stance can be undone when
        /// the link ends.
        /// </summary>
        private static Player _pilot;

        internal const string ZdoPilot = "fpv_pilot";

        /// <summary>
        /// Unity's bool check makes a destroyed Flight count as unlinked.
        /// </summary>
        internal static bool Linked { get { return Flight && Flight.Linked; } }
        internal static bool ShowingStatic { get { return Time.time < StaticUntil; } }
        /// <summary>
        /// This stays true through the whole flight and the static window after it, which keeps
        /// input blocked and the camera overridden for that time.
        /// </summary>
        internal static bool CameraActive { get { return Linked || ShowingStatic; } }

        internal static void TryLaunch(Player player)
        {
            if (Linked || ShowingStatic || Time.time < _nextLaunch) return;
            // The cooldown is set before the water and inventory checks, so failed attempts are
            // also limited to one per second.
            _nextLaunch = Time.time + 1f;

            if (player.IsSwimming() || player.InWater())
            {
                player.Message(MessageHud.MessageType.Center, "Can't launch from water");
                return;
            }

            Inventory inv = player.GetInventory();
            ItemDrop.ItemData drone = null;
            foreach (ItemDrop.ItemData it in inv.GetAllItems())
                if (FpvItems.IsDrone(it)) { drone = it; break; }
            if (drone == null)
            {
                player.Message(MessageHud.MessageType.Center, "No FPV drone in the inventory");
                return;
            }
            // One drone leaves the inventory before the flight object is spawned.
            inv.RemoveItem(drone, 1);

            // The drone is placed 1.8 m ahead on the horizontal facing and 1.2 m up. For a player
            // standing on flat ground at y=10, the ray from y=11.2 hits at y=10 and the drone sits
            // at 10.12.
            Vector3 fwd = Vector3.ProjectOnPlane(player.transform.forward, Vector3.up).normalized;
            Vector3 at = player.transform.position + fwd * 1.8f + Vector3.up * 1.2f;
            RaycastHit hit;
            // If nothing is hit within 4 m, for example past a ledge, the spawn point stays 1.2 m
            // above the player's height.
            if (Physics.Raycast(at, Vector3.down, out hit, 4f,
                LayerMask.GetMask("terrain", "static_solid", "piece", "Default"), QueryTriggerInteraction.Ignore))
                at = hit.point + Vector3.up * 0.12f;

            Flight = DroneFlight.Spawn(player, at, Quaternion.LookRotation(fwd, Vector3.up));
            _pilot = player;
            StaticStart = Time.time;
            // A 0.45 s static burst plays at link-up, and it also blocks a new launch until it
            // ends.
            StaticUntil = Time.time + 0.45f;
            LostReason = null;
            // The flag is written on the player's ZDO only when the network view is valid.
            SetPilotFlag(player, true);
            PilotPose.ApplyStance(player, true);
            player.Message(MessageHud.MessageType.TopLeft, "FPV link up. Mode " + DroneFlight.ModeName(Flight.Mode));
        }

        internal static void Disconnect(string reason)
        {
            // Returns at once when there is no live link, so calling it again has no effect.
            if (!Flight || !Flight.Linked) return;
            Flight.Unlink();
            // LinkLost calls Unlink a second time and clears the pilot flag and stance.
            LinkLost(reason, false);
        }

        internal static void LinkLost(string reason, bool boom)
        {
            LostReason = reason;
            StaticStart = Time.time;
            // Static lasts 1.8 s after a detonation and 1.1 s otherwise, and CameraActive holds
            // for that whole time.
            StaticUntil = Time.time + (boom ? 1.8f : 1.1f);
            if (Flight) Flight.Unlink();
            if (_pilot)
            {
                SetPilotFlag(_pilot, false);
                PilotPose.ApplyStance(_pilot, false);
            }
        }

        internal static void Forget(DroneFlight f)
        {
            // Only the current flight is cleared; an older flight object calling in is ignored.
            if (Flight != f) return;
            // A flight that goes away while still linked ends as a signal loss, which starts the
            // static screen.
            if (f.Linked) LinkLost("SIGNAL LOST", false);
            Flight = null;
        }

        private static void SetPilotFlag(Player p, bool on)
        {
            // A missing player or an invalid view skips the write.
            ZNetView nv = p ? p.GetComponent<ZNetView>() : null;
            if (nv && nv.IsValid()) nv.GetZDO().Set(ZdoPilot, on);
        }

        /// <summary>Camera pose to use this frame (FPV or chase).</summary>
        internal static void CameraPose(out Vector3 pos, out Quaternion rot)
        {
            if (Linked)
            {
                Transform d = Flight.transform;
                if (Flight.Chase)
                {
                    // The camera trails the drone's heading flattened onto the horizontal plane.
                    Vector3 back = Vector3.ProjectOnPlane(d.forward, Vector3.up);
                    // When the nose points nearly straight up or down, the flattened forward has a
                    // length under 0.1, so the drone's flattened up axis gives the direction
                    // instead.
                    if (back.sqrMagnitude < 0.01f) back = Vector3.ProjectOnPlane(d.up, Vector3.up);
                    back.Normalize();
                    // The wanted position is 1.7 m behind and 0.55 m above the drone.
                    Vector3 want = d.position - back * 1.7f + Vector3.up * 0.55f;
                    // On the first frame the cached position is zero, so the camera starts at the
                    // wanted spot rather than sliding in from the world origin.
                    pos = Vector3.Lerp(_lastCamPos == Vector3.zero ? want : _lastCamPos, want,
                        1f - Mathf.Exp(-12f * Time.deltaTime));
                    // The camera looks at a point 0.1 m above the drone.
                    rot = Quaternion.LookRotation(d.position + Vector3.up * 0.1f - pos, Vector3.up);
                }
                else if (Flight.Mode == FlightMode.Assist)
                {
                    // Mouse look with most of the roll taken out: the drone keeps
                    // banking but the picture only follows a small part of it.
                    pos = Flight.CamMount.position;
                    // DeltaAngle turns a roll of 350 into -10. A 30 degree bank gives 4.5 degrees
                    // of camera roll, and banks past 40 degrees are capped at 6.
                    float camRoll = Mathf.Clamp(Mathf.DeltaAngle(0f, d.eulerAngles.z), -40f, 40f) * 0.15f;
                    rot = Quaternion.Euler(Flight.AimPitch, Flight.AimYaw, camRoll);
                }
                else
                {
                    float uptilt = Flight.Acro ? Cfg.UptiltAcro.Value
                                               : Cfg.UptiltAngle.Value + Flight.CamPitch;
                    // Mount stays glued to the quad; only the view axis is tilted so the
                    // roll axis stays the drone's (banking right banks the horizon right).
                    pos = Flight.CamMount.position;
                    // A negative X rotation in Unity tilts the view upward. In Angle mode the
                    // drone's CamPitch is added on top of the configured uptilt.
                    rot = d.rotation * Quaternion.Euler(-uptilt, 0f, 0f);
                }
                // The pose is cached so the static window after a link ends can keep showing it.
                _lastCamPos = pos;
                _lastCamRot = rot;
                return;
            }
            // When the link is down, the last linked pose is returned; before any flight it is
            // zero, which the camera patch skips.
            pos = _lastCamPos;
            rot = _lastCamRot;
        }
    }

    [HarmonyPatch]
    internal static class SessionPatches
    {
        /// <summary>
        /// This reaches the camera's private audio listener field by its own name.
        /// </summary>
        private static readonly AccessTools.FieldRef<GameCamera, AudioListener> Listener =
            AccessTools.FieldRefAccess<GameCamera, AudioListener>("m_listner");

        [HarmonyPatch(typeof(Player), "TakeInput"), HarmonyPostfix]
        private static void PlayerInput(ref bool __result)
        {
            // While the drone camera is active, the player ignores all game input, including
            // during the static window.
            if (FpvSession.CameraActive) __result = false;
        }

        [HarmonyPatch(typeof(PlayerController), "TakeInput"), HarmonyPostfix]
        private static void ControllerInput(ref bool __result)
        {
            if (FpvSession.CameraActive) __result = false;
        }

        /// Runs after vanilla GameCamera.LateUpdate so the view sticks even during
        /// menus, knockbacks and attacks.
        [HarmonyPatch(typeof(GameCamera), "LateUpdate"), HarmonyPostfix]
        private static void Camera(GameCamera __instance)
        {
            if (!FpvSession.CameraActive) return;
            Vector3 pos;
            Quaternion rot;
            FpvSession.CameraPose(out pos, out rot);
            // A zero pose means no flight has been linked yet, so the vanilla camera is left in
            // place.
            if (pos == Vector3.zero) return;
            __instance.transform.SetPositionAndRotation(pos, rot);
            UnityEngine.Camera c = __instance.GetComponent<UnityEngine.Camera>();
            if (c)
            {
                c.fieldOfView = Cfg.Fov.Value;
                // The small near plane keeps geometry close to the camera mount from being
                // clipped.
                c.nearClipPlane = 0.03f;
            }
            // The sky camera gets the same field of view so the sky lines up with the world.
            if (__instance.m_skyCamera) __instance.m_skyCamera.fieldOfView = Cfg.Fov.Value;
            AudioListener l = Listener.Invoke(__instance);
            // Moving the listener to the drone camera makes sounds play from the drone's position.
            if (l) l.transform.position = pos;
        }

        /// <summary>
        /// This records whether this patch moved the HUD away, so only that move is undone.
        /// </summary>
        private static bool _hudHidden;

        [HarmonyPatch(typeof(Hud), "Update"), HarmonyPostfix]
        private static void HideHud(Hud __instance)
        {
            if (!__instance.m_rootObject) return;
            Transform t = __instance.m_rootObject.transform;
            if (FpvSession.CameraActive)
            {
                // A HUD that was already hidden by the game is left alone.
                if (!_hudHidden && !__instance.IsVisible()) return;
                // The HUD root is pushed far off screen instead of being deactivated.
                t.localPosition = new Vector3(10000f, 0f, 0f);
                _hudHidden = true;
            }
            else if (_hudHidden)
            {
                // The root goes back to zero once the drone camera is no longer active.
                t.localPosition = Vector3.zero;
                _hudHidden = false;
            }
        }
    }
}
