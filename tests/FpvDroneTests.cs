/*
 * Checks the FPV Drone plugin end to end. Each test begins with Game.Start, which can take a list
 * of text commands such as run, press, hold, mouse, goto, spawn and console, plus dumps such as
 * status, scene and screen, and returns their text output. Game.Do then continues the same way.
 * FpvDroneJobTests covers one feature per test, and FpvDroneRuleTests covers the limits and
 * failure branches behind them. The Fpv helpers hold the shared launch sequence and reflection
 * reads of plugin state reached through Game.Internal.
 */
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace FpvDrone.Tests
{
    /// <summary>The FPV Drone plugin's jobs F1..F11, one test each, driven through the host.</summary>
    public class FpvDroneJobTests
    {
        [Fact]
        public void F1_load_binds_config_patches_every_class_and_adds_the_hud()
        {
            Game.Start();
            Assert.Contains("[Info   : FPV Drone] FPV Drone loaded", Game.LoadLog);
            Assert.NotNull(Fpv.Cfg("BlastRadius"));
            Assert.NotNull(GameObject.Find("BepInEx_Manager").GetComponent(Fpv.Type("FPVDrone.FpvHud")));
            var patched = new[]
            {
                (typeof(Player), "TakeInput"), (typeof(PlayerController), "TakeInput"), (typeof(GameCamera), "LateUpdate"),
                (typeof(Hud), "Update"), (typeof(ObjectDB), "Awake"), (typeof(ObjectDB), "CopyOtherDB"),
                (typeof(ZNetScene), "Awake"), (typeof(Humanoid), "StartAttack"), (typeof(Terminal), "InitTerminal"),
                (typeof(ZNet), "Awake"),
            };
            // GetPatchInfo returns null for a method with no patches, so an unpatched method makes
            // this loop throw rather than fail the Contains check.
            foreach (var (t, m) in patched)
                Assert.Contains("melvidex.fpvdrone", Harmony.GetPatchInfo(AccessTools.Method(t, m)).Owners);
        }

        [Fact]
        public void F2_items_cloned_from_club_with_recipes_and_known_to_the_scene()
        {
            Game.Start();
            var db = ObjectDB.instance;
            // Each tuple is item name, weight, max stack, crafting station name, minimum station
            // level and number of recipe ingredients.
            foreach (var (name, weight, stack, station, level, parts) in new[]
                { ("FPVDrone", 4f, 5, "forge", 1, 5), ("FPVRemote", 1f, 1, "piece_workbench", 2, 4) })
            {
                var item = db.GetItemPrefab(name);
                var shared = item.GetComponent<ItemDrop>().m_itemData.m_shared;
                Assert.Equal((weight, stack), (shared.m_weight, shared.m_maxStackSize));
                Assert.NotNull(shared.m_icons[0]);
                Assert.NotNull(item.transform.Find("attach").GetComponentInChildren<MeshFilter>(true));
                var recipe = db.m_recipes.Single(r => r.name == "Recipe_" + name);
                Assert.Equal((station, level, parts), (recipe.m_craftingStation.name, recipe.m_minStationLevel, recipe.m_resources.Length));
                // Assert.Same demands the identical prefab object, so a second copy registered
                // with ZNetScene would fail here.
                Assert.Same(item, ZNetScene.instance.GetPrefab(name));
            }
        }

        [Fact]
        public void F3_fpvgive_gives_a_remote_and_three_drones()
        {
            string o = Game.Start("console fpvgive", "status");
            Assert.Contains("FPV remote and 3 drones added", o);
            Assert.Contains("inventory: FPVRemote x1, FPVDrone x3", o);
        }

        [Fact]
        public void F4_attack_with_the_remote_launches_a_drone_on_the_ground_ahead()
        {
            // Launching spends one drone, so the inventory drops from three to two, and the pilot
            // is reported crouching and holding FPVHeldRemote while linked.
            string o = Fpv.Launch("status", "scene");
            Assert.Contains("[MessageHud TopLeft] FPV link up. Mode ASST", o);
            Assert.Contains("inventory: FPVRemote x1, FPVDrone x2", o);
            Assert.Contains("crouching", o);
            Assert.Contains("FPVHeldRemote", o);
            Assert.True((bool)Game.Internal("FPVDrone.FpvSession", "ShowingStatic"));
            Vector3 p = Fpv.Drone.position;
            // The pilot stands at (0, 32, 0), so these ranges put the drone about 1.8 m ahead
            // along +z, resting on the ground at height 32.
            Assert.InRange(p.z, 1.7f, 1.9f);
            Assert.InRange(p.y, 32f, 32.2f);
            Fpv.End();
        }

        [Fact]
        public void F5_assist_flies_where_the_mouse_looks()
        {
            // The mouse turn of 90 yaws the view to 90°, so 1 s of W in ASST must carry the drone
            // more than 4 m along +x while z stays within 0.5 of the launch point 1.8.
            Fpv.Launch("run 0.7", "mouse 90 0", "run 0.1", "hold W", "run 1", "release W");
            Vector3 p = Fpv.Drone.position;
            Assert.True(p.x > 4f && Mathf.Abs(p.z - 1.8f) < 0.5f, p.ToString());
            Assert.Equal(90f, Fpv.Cam.transform.eulerAngles.y, 1);
            Fpv.End();
        }

        [Fact]
        public void F6_camera_and_controls_are_taken_while_linked_and_given_back_after()
        {
            Fpv.Launch("run 0.7", "hold W", "run 0.3", "release W");
            var cam = Fpv.Cam.transform;
            // While linked, the camera sits exactly on the drone's CamMount with the audio
            // listener on it and FOV 95, and the HUD root is pushed 10000 units aside; the pilot
            // stays at (0, 32, 0) although W was held.
            Assert.Equal(Fpv.Get<Transform>(Fpv.Flight, "CamMount").position, cam.position);
            Assert.Equal(cam.position, cam.GetComponentInChildren<AudioListener>().transform.position);
            Assert.Equal(95f, Fpv.Cam.fieldOfView);
            Assert.Equal(new Vector3(10000f, 0f, 0f), Hud.instance.m_rootObject.transform.localPosition);
            Assert.Equal(new Vector3(0f, 32f, 0f), Player.m_localPlayer.transform.position);
            // V switches to the chase view, which keeps the camera 1.6 to 1.9 m from the drone.
            Game.Do("press V", "run 1");
            Assert.InRange(Vector3.Distance(cam.position, Fpv.Drone.position), 1.6f, 1.9f);
            Player.m_localPlayer.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Club"), 1);
            // Right after E ends the link, a club click must not attack; only a click 1.1 s later
            // attacks, W walks the pilot past z 1 again, and FOV and HUD position are back at 65
            // and the origin.
            Assert.DoesNotContain("Attack with", Game.Do("press E", "equip Club", "press Mouse0", "run 0.1"));
            string o = Game.Do("run 1.1", "press Mouse0", "hold W", "run 0.5", "release W", "status");
            Assert.Contains("Attack with", o);
            Assert.Contains("fov 65", o);
            Assert.Contains("hud shown at (0.00, 0.00, 0.00)", o);
            Assert.True(Player.m_localPlayer.transform.position.z > 1f);
        }

        [Fact]
        public void F7_osd_shows_the_flight_data_help_and_then_the_lost_reason()
        {
            // Right after launch the OSD must show mode, safe fuse, zero timer, full RSSI, zero
            // home distance and the mouse-look help; the voltage must match two digits, a point
            // and one digit, as in 12.6V.
            string o = Fpv.Launch("screen");
            foreach (var s in new[] { "ASST", "FUSE SAFE", "0:00", "RSSI 99", "HOME 0M", "MAH", "KM/H", "ALT", "THR", "ASSIST: mouse look" })
                Assert.Contains(s, o);
            Assert.Matches(@"\d\d\.\dV", o);
            // Eight seconds later the help line is gone, and E then leaves DISCONNECTED as the
            // blinking lost reason.
            Assert.DoesNotContain("ASSIST: mouse look", Game.Do("run 8", "screen"));
            Game.Do("press E");
            Assert.Contains("DISCONNECTED", Fpv.BlinkScreen());
        }

        [Fact]
        public void F8_disconnect_drops_the_drone_which_becomes_an_item_in_the_world()
        {
            // E comes more than 0.6 s into the flight, so the guard on E is over; afterwards the
            // pilot stands again and the held remote model is gone.
            Fpv.Launch("hold W", "run 1.2", "release W", "run 1", "press E", "run 0.1");
            Assert.Contains("standing", Game.Do("status"));
            Assert.DoesNotContain("FPVHeldRemote", Game.Do("scene"));
            float dropped = Fpv.Drone.position.z;
            Game.Do("run 4");
            Assert.Null(GameObject.Find("FPVDroneLive"));
            // Four seconds after the drop, the live drone object is gone and exactly one active
            // FPVDrone ItemDrop lies on the ground within 2 m ahead of the drop point; Single
            // fails on none or several.
            var item = Object.FindObjectsOfType<ItemDrop>().Single(d => d.m_itemData.m_dropPrefab.name == "FPVDrone" && d.gameObject.activeInHierarchy);
            Assert.InRange(item.transform.position.y, 32f, 32.5f);
            Assert.InRange(item.transform.position.z, dropped, dropped + 2f);
        }

        [Fact]
        public void F9_left_click_detonates_with_flash_smoke_sound_effect_and_lost_signal()
        {
            // goto puts the pilot 30 m behind the drone before the click detonates it, and the
            // scene dump must then list the blast root with its fire, smoke, flash and explosion
            // children.
            string o = Fpv.Launch("run 0.7", "goto 0 32 -30", "press Mouse0", "scene");
            Assert.Null(GameObject.Find("FPVDroneLive"));
            foreach (var s in new[] { "FPVBlast", "Fire", "Smoke", "Flash", "fx_bomb_explosion" }) Assert.Contains(s, o);
            Assert.NotNull(GameObject.Find("FPVBlast").GetComponent<AudioSource>().clip);
            Assert.Contains("SIGNAL LOST", Fpv.BlinkScreen());
        }

        [Fact]
        public void F10_other_players_see_a_proxy_drone_until_it_ends()
        {
            // With a peer joined, the launch creates FPVDroneProxy_2, which must carry the drone
            // model and stay within 0.3 m of the real drone; two seconds after E it is removed.
            Game.Start("run 2", "peer", "console fpvgive", "equip FPVRemote", "press Mouse0", "run 0.7");
            var proxy = GameObject.Find("FPVDroneProxy_2");
            Assert.NotNull(proxy.transform.Find("FPVDroneModel"));
            Assert.True(Vector3.Distance(proxy.transform.position, Fpv.Drone.position) < 0.3f);
            Game.Do("press E", "run 2");
            Assert.Null(GameObject.Find("FPVDroneProxy_2"));
        }

        [Fact]
        public void F11_models_come_from_the_glb_files_and_the_motor_hum_is_made()
        {
            string o = Fpv.Launch("scene");
            Assert.DoesNotContain("Failed to load", Game.LoadLog);
            Assert.Contains("CamMount", o);
            // Replace drops carriage returns, so the check that Remote sits one indent level under
            // FPVHeldRemote holds regardless of line endings.
            Assert.Contains("FPVHeldRemote\n      Remote", o.Replace("\r", ""));
            var names = Fpv.Drone.GetComponentsInChildren<Transform>().Select(t => t.name).ToList();
            foreach (var p in new[] { "Prop_FL", "Prop_FR", "Prop_BL", "Prop_BR" }) Assert.Contains(p, names);
            // Each of the four props must carry exactly one PropDisc.
            Assert.Equal(4, names.Count(n => n == "PropDisc"));
            Assert.True(Fpv.Drone.GetComponent<AudioSource>().clip.length > 0f);
            Fpv.End();
        }
    }

    /// <summary>The rules, branches and error paths the FPV Drone jobs rest on.</summary>
    public class FpvDroneRuleTests
    {
        [Fact]
        public void Unknown_ingredient_or_station_is_warned_about_and_a_copied_db_gets_the_items_too()
        {
            Game.Start();
            // Both entries are changed through BoxedValue and put back in finally, so later tests
            // see the defaults even when an assert here fails.
            ConfigEntryBase recipe = Fpv.Cfg("DroneRecipe"), station = Fpv.Cfg("DroneStation");
            object oldRecipe = recipe.BoxedValue, oldStation = station.BoxedValue;
            try
            {
                recipe.BoxedValue = "Bronze:2,Unobtainium:1";
                station.BoxedValue = "moonforge";
                // After this Start the recipe reflects the changed config: the unknown ingredient
                // is dropped with a warning, leaving Bronze alone, and the unknown station leaves
                // no crafting station.
                string o = Game.Start();
                Assert.Contains("Recipe_FPVDrone: unknown ingredient 'Unobtainium:1'", o);
                Assert.Contains("Crafting station 'moonforge' not found", o);
                var r = ObjectDB.instance.m_recipes.Single(x => x.name == "Recipe_FPVDrone");
                Assert.Equal("Bronze", r.m_resources.Single().m_resItem.name);
                Assert.Null(r.m_craftingStation);
            }
            finally { recipe.BoxedValue = oldRecipe; station.BoxedValue = oldStation; }
            // A bare ObjectDB holding only Club is copied into another one, and the CopyOtherDB
            // patch must add both FPV items and their recipes to the copy.
            var source = new GameObject("src").AddComponent<ObjectDB>();
            source.m_items = new System.Collections.Generic.List<GameObject> { ObjectDB.instance.GetItemPrefab("Club") };
            var copy = new GameObject("copy").AddComponent<ObjectDB>();
            copy.CopyOtherDB(source);
            Assert.NotNull(copy.GetItemPrefab("FPVDrone"));
            Assert.Contains(copy.m_recipes, x => x.name == "Recipe_FPVRemote");
        }

        [Fact]
        public void Launch_is_refused_without_drones_from_water_and_for_1_s_after_any_try()
        {
            Game.Start("run 2", "console fpvgive", "equip FPVRemote");
            var inv = Player.m_localPlayer.GetInventory();
            // ToList snapshots the drone stacks so that RemoveItem does not change the collection
            // being enumerated.
            foreach (var d in inv.GetAllItems().Where(i => i.m_dropPrefab.name == "FPVDrone").ToList()) inv.RemoveItem(d, d.m_stack);
            Assert.Contains("No FPV drone in the inventory", Game.Do("press Mouse0", "run 0.05"));
            // Every try starts a 1 s lockout. This click in water comes within 1 s of the no-drone
            // try, so it is ignored without any message. After run 1 the water check speaks, and
            // the land click within 1 s of that does nothing until another second passes.
            Assert.DoesNotContain("[MessageHud", Game.Do("console fpvgive", "goto 250 29 0", "press Mouse0", "run 0.05"));
            Assert.Contains("[MessageHud Center] Can't launch from water", Game.Do("run 1", "press Mouse0", "run 0.05"));
            Assert.DoesNotContain("FPV link up", Game.Do("goto 0 32 0", "press Mouse0", "run 0.05"));
            Assert.Contains("FPV link up", Game.Do("run 1", "press Mouse0", "run 0.05"));
        }

        [Fact]
        public void Each_flight_mode_maps_mouse_and_keys_its_own_way_and_T_cycles_them()
        {
            // In ASST the mouse motion 0 50 pitches the camera to -45°, which in Unity's
            // convention looks up, and Mouse2 resets the pitch to 5°.
            Fpv.Launch("run 0.7", "mouse 0 50", "run 0.1");
            Assert.Equal(-45f, Mathf.DeltaAngle(0f, Fpv.Cam.transform.eulerAngles.x), 1);
            Game.Do("press Mouse2", "run 0.1");
            Assert.Equal(5f, Fpv.Cam.transform.eulerAngles.x, 1);

            // The first T gives ANGL. After 1 s of climbing on Space, 0.4 s of W must tilt the
            // drone 20° to 60° nose down, and a mouse turn of 60 must then yaw it by 10° to 90°.
            Assert.Contains("[MessageHud Center] Flight mode: ANGL", Game.Do("press T", "hold Space", "run 1", "release Space", "hold W", "run 0.4"));
            Assert.InRange(Mathf.DeltaAngle(0f, Fpv.Drone.eulerAngles.x), 20f, 60f);
            float yaw = Fpv.Drone.eulerAngles.y;
            Game.Do("release W", "mouse 60 0", "run 0.3");
            Assert.InRange(Mathf.DeltaAngle(yaw, Fpv.Drone.eulerAngles.y), 10f, 90f);

            // The second T gives ACRO, where W drives Throttle to exactly 1 within 1.5 s and S to
            // exactly 0, so throttle is held to 0..1. A third T returns to ASST, closing the cycle
            // ASST, ANGL, ACRO.
            Assert.Contains("Flight mode: ACRO", Game.Do("press T", "hold W", "run 1.5"));
            Assert.Equal(1f, Fpv.Get<float>(Fpv.Flight, "Throttle"));
            Game.Do("release W", "hold S", "run 1.5", "release S");
            Assert.Equal(0f, Fpv.Get<float>(Fpv.Flight, "Throttle"));
            Assert.Contains("Flight mode: ASST", Game.Do("press T"));
        }

        [Fact]
        public void Shift_boost_lifts_the_assist_speed_cap()
        {
            // After 2.5 s of W the ASST speed reads 40 to 76 km/h, and another 2.5 s with Shift
            // held must reach 85 to 140 km/h.
            Fpv.Launch("run 0.7", "hold W", "run 2.5");
            Assert.InRange(Fpv.Kmh(), 40, 76);
            Game.Do("hold LeftShift", "run 2.5");
            Assert.InRange(Fpv.Kmh(), 85, 140);
        }

        [Fact]
        public void Battery_drains_at_the_hover_rate_warns_when_low_and_ends_the_link_when_empty()
        {
            Fpv.Launch("run 1");
            // The first second of hover must use 0.35% to 0.5% of the charge, which puts a full
            // battery at roughly 200 to 285 s of hover (1 / 0.005 and 1 / 0.0035).
            Assert.InRange(1f - Fpv.Get<float>(Fpv.Flight, "Battery"), 0.0035f, 0.005f);
            // Writing Battery directly forces the states: 0.15 must raise the low warning, and
            // 0.00001 must run out by the next blink frame and end the link.
            Fpv.Set(Fpv.Flight, "Battery", 0.15f);
            Assert.Contains("LOW BATTERY", Fpv.BlinkScreen());
            Fpv.Set(Fpv.Flight, "Battery", 0.00001f);
            Assert.Contains("BATTERY EMPTY", Fpv.BlinkScreen());
        }

        [Fact]
        public void Signal_fades_with_range_and_behind_walls_with_growing_static_and_is_lost_out_of_range()
        {
            // The drone sits near z 1.8, so at z -100 the pilot is about 102 m away and reads RSSI
            // 99. At about 182 m RSSI must fall to 30–59. A wall at z -50 at 102 m must drop it to
            // 10–29 with WEAK SIGNAL and over three times the static. About 252 m is out of range.
            Fpv.Launch("run 0.7", "goto 0 32 -100", "run 1.5");
            Assert.Contains("RSSI 99", Game.Do("screen"));
            double clear = Fpv.Static();
            Assert.Matches(@"RSSI [3-5]\d", Game.Do("goto 0 32 -180", "run 2", "screen"));
            string s = Game.Do("goto 0 32 -100", "spawn wall 0 32 -50", "run 2") + Fpv.BlinkScreen();
            Assert.Matches(@"RSSI [12]\d", s);
            Assert.Contains("WEAK SIGNAL", s);
            Assert.True(Fpv.Static() > clear * 3, Fpv.Static() + " vs " + clear);
            Game.Do("goto 0 32 -250", "run 2");
            Assert.Contains("NO SIGNAL", Fpv.BlinkScreen());
        }

        [Fact]
        public void A_drone_flown_into_the_sea_splashes_and_is_gone_for_good()
        {
            // From z 199 the launch puts the drone over the sea, and 1.5 s of LeftControl brings
            // it down into the water; afterwards neither a live drone nor a dropped FPVDrone item
            // may remain.
            Game.Start("run 2", "goto 0 32 199", "console fpvgive", "equip FPVRemote", "press Mouse0", "run 0.05",
                "hold LeftControl", "run 1.5", "release LeftControl");
            Assert.Contains("SPLASHED", Fpv.BlinkScreen());
            Assert.Null(GameObject.Find("FPVDroneLive"));
            Assert.DoesNotContain(Object.FindObjectsOfType<ItemDrop>(), d => d.gameObject.activeInHierarchy && d.name.StartsWith("FPVDrone"));
        }

        [Fact]
        public void Props_spin_with_blur_discs_shown_in_the_chase_view_only_and_the_motor_hums()
        {
            Fpv.Launch("run 0.7");
            // Blur discs stay disabled in the FPV view and are enabled once V gives the chase
            // view; Prop_FL's rotation must change meanwhile, and the motor must play at a volume
            // above 0.1.
            var discs = Fpv.Drone.GetComponentsInChildren<MeshRenderer>().Where(r => r.name == "PropDisc").ToList();
            var prop = Fpv.Drone.GetComponentsInChildren<Transform>().First(t => t.name == "Prop_FL");
            Quaternion before = prop.localRotation;
            Assert.All(discs, d => Assert.False(d.enabled));
            Assert.Contains("CHASE CAM", Game.Do("press V", "run 0.1", "screen"));
            Assert.All(discs, d => Assert.True(d.enabled));
            Assert.NotEqual(before, prop.localRotation);
            var motor = Fpv.Drone.GetComponent<AudioSource>();
            Assert.True(motor.isPlaying && motor.volume > 0.1f, motor.volume.ToString());
            Fpv.End();
        }

        [Fact]
        public void Blast_hurts_less_with_distance_chops_trees_and_spares_what_is_out_of_range()
        {
            string o = Fpv.Launch("run 0.7", "goto 0 32 -30", "spawn creature 5.5 32 1.8", "spawn creature 6.2 32 1.8",
                "spawn creature 0 32 10", "spawn tree -3 32 1.8", "press Mouse0", "scene");
            // Health is read from the scene dump in the order it lists the spawns: creatures 5.5
            // m, 6.2 m and about 8.2 m from the drone at (0, 32, 1.8), then the tree at 3 m.
            // InvariantCulture keeps the decimal point parsing the same on every locale.
            var h = Regex.Matches(o, @"^(?:Creature|Tree) .* health ([\d.]+)", RegexOptions.Multiline)
                .Select(m => float.Parse(m.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            Assert.Equal(4, h.Length);
            // Less health at 5.5 m than at 6.2 m shows damage falling with distance; the creature
            // at 8.2 m keeps its full 100, and the tree at 3 m ends between 1 and 99.
            Assert.True(h[0] < h[1] && h[1] < 100f, string.Join(" ", h));
            Assert.Equal(100f, h[2]);
            Assert.InRange(h[3], 1f, 99f);
        }

        [Fact]
        public void Proximity_and_impact_fuses_fire_only_once_armed()
        {
            // A creature 0.6 m from the drone does not set it off in the first 1.25 s of flight
            // but must within the next 0.5 s, so the proximity fuse arms between those times.
            Fpv.Launch("goto 0 32 -30", "spawn creature 0.6 32 1.8", "run 1.2");
            Assert.NotNull(GameObject.Find("FPVDroneLive"));
            Assert.Contains("FPVBlast", Game.Do("run 0.5", "scene"));
            Assert.Null(GameObject.Find("FPVDroneLive"));

            // The hop climbs for 0.6 s and then drops for 2 s onto the ground. Right after launch
            // the impact leaves the drone alive with FUSE SAFE, while the same hop later, once
            // armed, detonates it.
            var hop = new[] { "hold Space", "run 0.6", "release Space", "hold LeftControl", "run 2", "release LeftControl" };
            Fpv.Launch(hop);
            Assert.NotNull(GameObject.Find("FPVDroneLive"));
            Assert.Contains("FUSE SAFE", Game.Do("screen"));
            Game.Do("goto 0 32 -30");
            Game.Do(hop);
            Assert.Null(GameObject.Find("FPVDroneLive"));
            Assert.Contains("FPVBlast", Game.Do("scene"));
        }

        [Fact]
        public void Proxy_goes_with_the_blast_or_after_3_s_without_news_and_the_blast_shows_on_every_client()
        {
            // With a peer joined, detonating removes the proxy at once and leaves two FPVBlast
            // roots in the scene, one per client.
            string o = Game.Start("run 2", "peer", "console fpvgive", "equip FPVRemote", "press Mouse0", "run 0.7", "goto 0 32 -30", "press Mouse0", "scene");
            Assert.DoesNotContain("FPVDroneProxy_2", o);
            Assert.Equal(2, Regex.Matches(o, "^FPVBlast", RegexOptions.Multiline).Count);
            Game.Do("run 2", "press Mouse0", "run 0.5");
            Assert.NotNull(GameObject.Find("FPVDroneProxy_2"));
            // With the peer list emptied after a new launch, the proxy still exists at 2.9 s and
            // is gone by 3.1 s, matching removal after 3 s without news.
            ZNet.instance.GetPeers().Clear();
            Game.Do("run 2.9");
            Assert.NotNull(GameObject.Find("FPVDroneProxy_2"));
            Game.Do("run 0.2");
            Assert.Null(GameObject.Find("FPVDroneProxy_2"));
        }
    }

    /// <summary>Shared steps and reads for the FPV tests.</summary>
    internal static class Fpv
    {
        /// <summary>
        /// Every flight starts the same way: wait 2 s, give the items, equip the remote, click to
        /// launch, then 0.05 s of flight before the caller's own commands.
        /// </summary>
        internal static string Launch(params string[] more) =>
            Game.Start(new[] { "run 2", "console fpvgive", "equip FPVRemote", "press Mouse0", "run 0.05" }.Concat(more).ToArray());

        /// <summary>Leaves the link (the first 0.6 s of flight ignore E) and lets the static end.</summary>
        internal static void End() => Game.Do("run 0.7", "press E", "run 1.2");

        internal static Component Flight => Game.Internal("FPVDrone.FpvSession", "Flight") as Component;
        /// <summary>
        /// Position and rotation of the drone are read straight from the transform of the Flight
        /// component.
        /// </summary>
        internal static Transform Drone => Flight.transform;
        internal static Camera Cam => GameCamera.instance.GetComponent<Camera>();

        /// <summary>
        /// Searches every loaded assembly for the full type name; First throws
        /// InvalidOperationException if none defines it.
        /// </summary>
        internal static System.Type Type(string name) =>
            System.AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).First(t => t != null);

        internal static ConfigEntryBase Cfg(string name) => (ConfigEntryBase)Game.Internal("FPVDrone.Cfg", name);

        /// <summary>
        /// With these flags GetField finds public and private instance fields declared on the
        /// object's own type, but not private fields of a base type; an unknown name yields null,
        /// and the call then throws NullReferenceException.
        /// </summary>
        const BindingFlags Any = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
        internal static T Get<T>(object o, string field) => (T)o.GetType().GetField(field, Any).GetValue(o);
        /// <summary>
        /// Set writes the field directly, letting tests force states such as a nearly empty battery
        /// without minutes of flight.
        /// </summary>
        internal static void Set(object o, string field, object v) => o.GetType().GetField(field, Any).SetValue(o, v);

        /// <summary>
        /// Reads the speed off the screen dump; if no KM/H reading is shown, the group is empty and
        /// int.Parse throws FormatException.
        /// </summary>
        internal static int Kmh() =>
            int.Parse(Regex.Match(Game.Do("screen"), @"(\d+) KM/H").Groups[1].Value);

        /// <summary>How strong the OSD's static is: the mean alpha of its noise pixels.</summary>
        internal static double Static() =>
            Get<Color32[]>(GameObject.Find("BepInEx_Manager").GetComponent(Type("FPVDrone.FpvHud")), "_px").Average(p => p.a);

        /// <summary>The screen on a frame where blinking texts show (0.42 s of every 0.6 s).</summary>
        internal static string BlinkScreen()
        {
            // Steps 0.05 s at a time until the 0.6 s blink phase is below 0.42. For example, a
            // step ending at 0.50 s gives phase 0.50, so stepping goes on until time passes into
            // the next period.
            do Game.Do("run 0.05"); while (Mathf.Repeat(Time.time, 0.6f) >= 0.42f);
            return Game.Do("screen");
        }
    }
}
