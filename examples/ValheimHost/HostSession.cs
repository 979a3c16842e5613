/*
 * Runs scripted sessions against the engine loop. Start loads the plugin assemblies, resets input,
 * builds the world and steps one frame so the plugin components wake and start. Execute takes one
 * command line per call, drops anything after #, splits the rest on spaces and tabs, and passes
 * the words to Run. Run turns each verb into input, a change to the player or the world, or a
 * printed report. Format, argument and index errors become one output line starting with ?, so a
 * bad command does not end the session.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace ValheimHost
{
    /// <summary>
    /// Plays the loader's and the game's part: loads the plugins from plugins/ as the chainloader
    /// does, starts the world, and carries out the host's commands.
    /// </summary>
    public class HostSession
    {
        static bool _pluginsLoaded;
        readonly TextWriter _out;

        public HostSession(TextWriter output) { _out = output; }

        /// <summary>Loads the plugins once per process, so their patches are in place before the world wakes.</summary>
        public void Start()
        {
            if (!_pluginsLoaded)
            {
                string dir = Path.Combine(AppContext.BaseDirectory, "plugins");
                var assemblies = Directory.GetFiles(dir, "*.dll").Select(Assembly.LoadFrom).ToArray();
                Chainloader.LoadPlugins(assemblies);
                _pluginsLoaded = true;
            }
            // Every start unplugs the pad and queues all held keys for release. Input applies that
            // release in the next frame's BeginFrame, which the Frame call below runs after the
            // world is built.
            Gamepad.Plug(false);
            UnityEngine.Input.ReleaseAll();
            ValheimWorld.Build();
            EngineLoop.Frame();
        }

        public void Execute(string line)
        {
            int hash = line.IndexOf('#');
            if (hash >= 0) line = line.Substring(0, hash);
            var a = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            if (a.Length == 0) return;
            try { Run(a, line.Trim()); }
            catch (Exception e) when (e is FormatException || e is ArgumentException || e is IndexOutOfRangeException)
            {
                _out.WriteLine("? " + line.Trim() + " (" + e.Message + ")");
            }
        }

        static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);
        static KeyCode Key(string s) => (KeyCode)Enum.Parse(typeof(KeyCode), s, true);
        /// <summary>
        /// Takes three numbers starting at a[i]. For example, 'goto 1 2' has no a[3], so it throws
        /// IndexOutOfRangeException, which Execute reports.
        /// </summary>
        static Vector3 V(string[] a, int i) => new Vector3(F(a[i]), F(a[i + 1]), F(a[i + 2]));

        void Run(string[] a, string line)
        {
            var player = Player.m_localPlayer;
            switch (a[0].ToLowerInvariant())
            {
                case "run": EngineLoop.Run(F(a[1])); break;
                // press steps one frame, so the key reads as down for exactly that frame. hold and
                // release only queue the change, which shows on the next frame that is run.
                case "press": UnityEngine.Input.Press(Key(a[1])); EngineLoop.Frame(); break;
                case "hold": UnityEngine.Input.Hold(Key(a[1])); break;
                case "release": UnityEngine.Input.Release(Key(a[1])); break;
                case "mouse": UnityEngine.Input.MoveMouse(F(a[1]), F(a[2])); break;
                case "pad":
                    // A bare 'pad' plugs in a fresh pad and 'pad off' unplugs it. Otherwise a[1]
                    // names a control and its value defaults to 1, so 'pad leftTrigger' pulls the
                    // trigger fully.
                    if (a.Length == 1 || a[1] == "off") Gamepad.Plug(a.Length == 1);
                    else if (Gamepad.current == null || !Gamepad.current.Set(a[1], a.Length > 2 ? F(a[2]) : 1f))
                        _out.WriteLine("? no gamepad or no control " + a[1]);
                    break;
                // The line was trimmed and starts with a[0], so cutting a[0].Length characters
                // leaves the rest as typed. For example, 'console spawn Boar' passes 'spawn Boar'.
                case "console": Console.instance.TryRunCommand(line.Substring(a[0].Length).Trim()); break;
                case "equip":
                    // Picks the first inventory item whose drop prefab has exactly that name.
                    // Items with no drop prefab are skipped before their name is read.
                    var item = player.GetInventory().GetAllItems().FirstOrDefault(i => i.m_dropPrefab && i.m_dropPrefab.name == a[1]);
                    _out.WriteLine(item != null && player.EquipItem(item) ? "Equipped " + a[1] : "? no " + a[1] + " in the inventory");
                    break;
                case "goto": player.transform.position = V(a, 1); break;
                case "spawn":
                    var go = ValheimWorld.Spawn(a[1], V(a, 2));
                    _out.WriteLine(go ? "Spawned " + go.name + " at " + go.transform.position : "? spawn creature|tree|wall X Y Z");
                    break;
                case "peer": _out.WriteLine("Peer joined: " + ZNet.instance.AddPeer().m_uid); break;
                case "slider":
                    // The value is parsed only when a slider of that name exists, and the printed
                    // value is read back after the setter clamps it. For example, 'slider s 2' on
                    // a 0..1 slider prints 1.
                    var slider = UnityEngine.Object.FindObjectsOfType<Slider>().FirstOrDefault(s => s.name == a[1]);
                    if (slider) slider.value = F(a[2]);
                    _out.WriteLine(slider ? a[1] + " = " + slider.value.ToString(CultureInfo.InvariantCulture) : "? no slider " + a[1]);
                    break;
                case "status": Status(player); break;
                case "screen": Screen(); break;
                case "scene": _out.Write(EngineLoop.Describe(Health)); break;
                default: _out.WriteLine("? unknown command " + a[0]); break;
            }
        }

        static string Health(GameObject go)
        {
            var c = go.GetComponent<Character>();
            if (c) return "health " + c.GetHealth().ToString("0.#", CultureInfo.InvariantCulture);
            var t = go.GetComponent<TreeBase>();
            return t ? "health " + t.m_health.ToString("0.#", CultureInfo.InvariantCulture) : null;
        }

        void Status(Player p)
        {
            if (!p) { _out.WriteLine("no local player"); return; }
            _out.WriteLine("player " + p.transform.position + (p.IsCrouching() ? " crouching" : " standing"));
            _out.WriteLine("inventory: " + string.Join(", ", p.GetInventory().GetAllItems().Select(i => i.m_dropPrefab.name + " x" + i.m_stack)));
            _out.WriteLine("equipped: " + (p.RightItem != null ? p.RightItem.m_dropPrefab.name : "nothing"));
            var cam = GameCamera.instance ? GameCamera.instance.GetComponent<Camera>() : null;
            if (cam) _out.WriteLine("camera " + cam.transform.position + " rot " + cam.transform.eulerAngles + " fov " + cam.fieldOfView.ToString("0.#", CultureInfo.InvariantCulture));
            var hud = Hud.instance;
            if (hud) _out.WriteLine("hud " + (hud.m_rootObject.activeInHierarchy ? "shown" : "hidden") + " at " + hud.m_rootObject.transform.localPosition);
        }

        void Screen()
        {
            string last = null;
            // Only runs of the same label text drawn back to back are collapsed into one line. The
            // labels are those recorded by the last frame's OnGUI calls.
            foreach (var t in GUI.Labels)
                if (t != last) { _out.WriteLine(t); last = t; }
            foreach (var t in UnityEngine.Object.FindObjectsOfType<Text>())
                if (!string.IsNullOrEmpty(t.text)) _out.WriteLine(t.text);
        }
    }
}
