/*
 * Checks the FpvDrone plugin from outside, through host commands such as press, hold, pad, run,
 * goto, spawn, slider, screen and status, and through the text they print. Each test opens a
 * session with Game.Start and continues it with Game.Do. Game.Internal reads drone and panel state
 * by type and member name. E1 alone runs the host as a separate dotnet process, so that it reads a
 * config file written beforehand. Dispose runs after every test, so a failed assertion does not
 * leave the drone flying or the panel open for the next test.
 */
using System;
using System.Diagnostics;
using System.IO;
using UnityEngine;
using Xunit;

namespace FpvDrone.Tests
{
    /// <summary>The Elrivia plugin's jobs E1..E5, driven through the host.</summary>
    public class ElriviaTests : IDisposable
    {
        /// <summary>
        /// Full type name handed to Game.Internal; Flying and DronePos are properties, so every use
        /// reads the current value rather than one taken earlier.
        /// </summary>
        const string D = "Elrivia.FpvDrone.Drone";
        static bool Flying => (bool)Game.Internal(D, "Flying");
        static Vector3 DronePos => (Vector3)Game.Internal(D, "CamPos");

        /// <summary>Leaves the panel closed and the drone landed, even after a failed assertion.</summary>
        public void Dispose()
        {
            // Two Escapes are needed when the drone flies behind an open panel: the last E5 test
            // shows that the first Escape only closes the panel and leaves Flying true, and E2
            // shows that an Escape with no panel open lands.
            if (Flying || (bool)Game.Internal("Elrivia.FpvDrone.Settings", "Open")) Game.Do("press Escape", "run 0.1", "press Escape");
        }

        [Fact]
        public void E1_load_binds_the_config_file_and_applies_the_patches()
        {
            // The temporary folder becomes the host's working directory, so the host finds
            // BepInEx/config/elrivia.fpvdrone.cfg there, with launch moved to F5 and Fov set to
            // 90.
            string dir = Directory.CreateTempSubdirectory().FullName;
            Directory.CreateDirectory(Path.Combine(dir, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(dir, "BepInEx", "config", "elrivia.fpvdrone.cfg"), "[Controls]\nLaunchKey = F5\n[Camera]\nFov = 90\n");
            var host = Process.Start(new ProcessStartInfo("dotnet", "\"" + Path.Combine(AppContext.BaseDirectory, "ValheimHost.dll") + "\"")
            { WorkingDirectory = dir, RedirectStandardInput = true, RedirectStandardOutput = true });
            host.StandardInput.Write("press F5\nstatus\n");
            // Closing stdin ends the command stream, and ReadToEnd returns only when the host
            // closes its output, so all of the output is in o before the assertions run.
            host.StandardInput.Close();
            string o = host.StandardOutput.ReadToEnd();
            host.WaitForExit();
            Directory.Delete(dir, true);
            Assert.Contains("[Info   :  FpvDrone] ready: press F5 to fly", o);
            Assert.DoesNotContain("[Warning:  FpvDrone]", o);
            Assert.Contains("fov 90", o);
        }

        [Fact]
        public void E2_Home_launches_and_lands_taking_the_camera_and_hud()
        {
            string o = Game.Start("press Home", "run 0.2", "status");
            Assert.Contains("drone launched", o);
            // DronePos is read after the commands have run, so the camera must sit exactly at the
            // drone; after landing, fov 65 is GameCamera's default m_fov again.
            Assert.Contains("camera " + DronePos + " rot (335.00, 0.00, 0.00) fov 105", o);
            Assert.Contains("hud hidden", o);
            o = Game.Do("press Home", "status");
            Assert.Contains("drone landed", o);
            Assert.Contains("fov 65", o);
            Assert.Contains("hud shown", o);
        }

        [Fact]
        public void E2_Escape_and_a_lost_player_land()
        {
            Assert.Contains("drone landed", Game.Start("press Home", "press Escape"));
            Assert.False(Flying);
            Game.Do("press Home");
            // Object.Destroy takes effect at the end of the frame, so the landing shows up during
            // run 0.1 rather than at once.
            UnityEngine.Object.Destroy(Player.m_localPlayer.gameObject);
            Assert.Contains("drone landed", Game.Do("run 0.1"));
            Assert.False(Flying);
        }

        [Fact]
        public void E2_flying_keeps_the_character_still_and_mutes_the_games_pad_but_Menu()
        {
            // The stick, the trigger and W are all held before launch; while the drone flies the
            // player must stay at the spawn (0, 32, 0) set by ValheimWorld.Build, and ZInput
            // itself must answer no attack and a zero stick, yet JoyMenu still comes through.
            string o = Game.Start("pad", "pad leftStickX 1", "pad rightTrigger 1", "hold W", "press Home", "run 0.5", "pad buttonNorth", "run 0.02", "status");
            Assert.Contains("player (0.00, 32.00, 0.00)", o);
            Assert.False(ZInput.GetButton("JoyAttack"));
            Assert.Equal(0f, ZInput.GetJoyLeftStickX());
            Assert.True(ZInput.GetButtonDown("JoyMenu"));
            o = Game.Do("press Home", "run 0.5", "status");
            Assert.DoesNotContain("player (0.00, 32.00, 0.00)", o);
            Assert.True(ZInput.GetButton("JoyAttack"));
            Assert.Equal(1f, ZInput.GetJoyLeftStickX());
        }

        [Fact]
        public void E3_keyboard_flight_into_a_wall_crashes_and_recovers_at_the_player()
        {
            // The wall stands 8 m ahead on +z, the player's facing at spawn; a 0.05 s push with W
            // and climbing on Space is enough to hit it.
            string o = Game.Start("spawn wall 0 32 8", "press Home", "hold Space", "hold W", "run 0.05", "release W", "run 0.8", "release Space", "screen");
            Assert.Contains("CRASHED", o);
            o = Game.Do("run 1.6", "screen");
            Assert.DoesNotContain("CRASHED", o);
            // After recovery the drone is back within 2.5 m of the player's spawn at (0, 32, 0).
            Assert.True(Vector3.Distance(DronePos, new Vector3(0, 32, 0)) < 2.5f);
        }

        [Fact]
        public void E3_slow_hits_slide_while_range_water_and_battery_end_the_flight()
        {
            string o = Game.Start("press Home", "run 1", "screen");
            Assert.DoesNotContain("CRASHED", o);
            // The terrain box's top is at y 32, so a drone left alone for 1 s rests within 0.3 m
            // of the ground instead of crashing.
            Assert.InRange(DronePos.y, 32f, 32.3f);
            Assert.Contains("SIGNAL LOST", Game.Do("goto 0 32 -240", "run 0.1", "screen"));
            // x 210 lies past the terrain's edge at 200, so the drone falls to the 30 m water
            // level.
            Assert.Contains("IN THE WATER", Game.Do("press Home", "goto 210 32 0", "run 0.1", "press Home", "run 1", "screen", "press Escape"));
            // BAT 4:59 after 0.5 s in E4 puts a full battery at 300 s, so 301 s empties it.
            Assert.Contains("BATTERY EMPTY", Game.Start("press Home", "run 301", "screen"));
        }

        [Fact]
        public void E3_pad_Y_toggles_acro_hold_and_angle_levelling_and_B_resets()
        {
            // In ACRO a brief stick input leaves the pitch where it ended; one Y press switches to
            // ANGLE, which levels the camera back to 335.
            string o = Game.Start("pad", "press Home", "pad rightStickY 1", "run 0.1", "pad rightStickY 0", "run 0.5", "screen", "status");
            Assert.Contains("ACRO", o);
            Assert.DoesNotContain("rot (335.00, 0.00, 0.00)", o);
            o = Game.Do("pad buttonNorth", "run 1", "screen", "status");
            Assert.Contains("ANGLE", o);
            Assert.Contains("rot (335.00, 0.00, 0.00)", o);
            // Full left stick yaws at MaxRate (67 degrees in 0.1 s); a forward stick tilts the nose down.
            Assert.Contains("rot (20.00, 67.00, 0.00)", Game.Do("pad leftStickX 1", "run 0.1", "pad leftStickX 0", "pad rightStickY 1", "run 1", "pad rightStickY 0", "status"));
            Assert.Contains("RESET", Game.Do("pad rightTrigger 1", "run 0.5", "pad buttonEast", "run 0.02"));
            // The reset height is the player's 32 plus 1.8, the head height that GameCamera also
            // uses.
            Assert.Equal(new Vector3(0f, 33.8f, 1.2f), DronePos);
            // A second Y press returns to ACRO, so Y alternates the mode and the reset left ANGLE
            // in place.
            Assert.Contains("ACRO", Game.Do("pad buttonNorth", "run 0.02", "screen"));
        }

        [Fact]
        public void E4_osd_shows_speed_altitude_distance_mode_throttle_battery_and_hint()
        {
            string o = Game.Start("hold LeftShift", "press Home", "goto 0 32 -10", "run 0.5", "screen");
            Assert.Contains("7 km/h    ALT 2 m    DIST 11 m", o);
            Assert.Contains("ACRO    THR 35%    BAT 4:59\nno gamepad: Space / Shift throttle, WASD, Q/E", o.Replace("\r", ""));
            // The throttle bar is found by its name, thr, and checked by its height to 3 decimals,
            // so any change to the OSD layout changes this number.
            Assert.Equal(91f, ((RectTransform)GameObject.Find("thr").transform).sizeDelta.y, 3);
        }

        [Fact]
        public void E4_hint_only_without_pad_and_warnings_near_range_and_empty_battery()
        {
            Assert.DoesNotContain("no gamepad", Game.Start("pad", "press Home", "run 0.1", "screen"));
            // 196 m is still short of the 240 m at which the signal was lost, but close enough to
            // warn; 271 s leaves 29 s of the 300 s battery.
            Assert.Contains("LOW SIGNAL", Game.Do("goto 0 32 -196", "run 0.1", "screen", "press Escape"));
            Assert.Contains("LOW BATTERY", Game.Start("press Home", "run 271", "screen"));
        }

        [Fact]
        public void E5_End_opens_the_panel_whose_Fov_slider_changes_the_camera_at_once()
        {
            // The slider is moved while flying, and status must already report fov 80 after 0.1 s.
            string o = Game.Start("press Home", "press End", "slider Fov 80", "run 0.1", "screen", "status");
            Assert.Contains("Drone settings (End / Esc to close)", o);
            Assert.Contains("Fov  80", o);
            Assert.Contains("fov 80", o);
            o = Game.Do("slider Fov 105", "press End", "run 0.1", "screen");
            Assert.DoesNotContain("Drone settings", o);
        }

        [Fact]
        public void E5_panel_opens_without_drone_pauses_it_and_Escape_closes_it_without_landing()
        {
            Assert.Contains("Drone settings", Game.Start("press End", "screen"));
            Assert.DoesNotContain("Drone settings", Game.Do("press Escape", "screen"));
            Game.Do("hold Space", "press Home", "run 0.3", "press End");
            Vector3 p = DronePos;
            Game.Do("run 0.5");
            // With the panel open the drone is paused: even with Space still held, its position
            // after 0.5 s is exactly the same.
            Assert.Equal(p, DronePos);
            string o = Game.Do("press Escape", "screen");
            Assert.DoesNotContain("Drone settings", o);
            Assert.True(Flying);
        }
    }
}
