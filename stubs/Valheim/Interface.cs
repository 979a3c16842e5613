// Stand-in for the game's input and interface: ZInput's named buttons on keys and gamepad, the
// camera behind the player, the HUD, messages, the console with its commands, and the menus,
// inventory, map and chat, which stay closed.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.InputSystem;

public class ZInput
{
    /// <summary>
    /// Each button name is a fixed key here, and names not listed fall through to the gamepad; in
    /// Valheim the bindings come from the player's own key settings.
    /// </summary>
    static readonly Dictionary<string, KeyCode> Keys = new Dictionary<string, KeyCode>
    {
        ["Forward"] = KeyCode.W, ["Backward"] = KeyCode.S, ["Left"] = KeyCode.A, ["Right"] = KeyCode.D,
        ["Jump"] = KeyCode.Space, ["Crouch"] = KeyCode.LeftControl, ["Run"] = KeyCode.LeftShift,
        ["Attack"] = KeyCode.Mouse0, ["Use"] = KeyCode.E, ["Menu"] = KeyCode.Escape,
    };

    static UnityEngine.InputSystem.Controls.ButtonControl Pad(string name)
    {
        var p = Gamepad.current;
        if (p == null) return null;
        switch (name)
        {
            case "JoyAttack": return p.rightTrigger;
            case "JoyBlock": return p.leftTrigger;
            case "JoyJump": return p.buttonSouth;
            case "JoyUse": return p.buttonWest;
            case "JoyRun": return p.buttonEast;
            case "JoyMenu": return p.buttonNorth;
        }
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButton(string name) =>
        Keys.TryGetValue(name, out var k) ? Input.GetKey(k) : Pad(name)?.isPressed == true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetButtonDown(string name) =>
        Keys.TryGetValue(name, out var k) ? Input.GetKeyDown(k) : Pad(name)?.wasPressedThisFrame == true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetKeyDown(KeyCode key, bool logWarning = true) => Input.GetKeyDown(key);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool GetMouseButtonDown(int button) => Input.GetMouseButtonDown(button);

    public static Vector2 GetMouseDelta() => Input.mouseDelta;
    public static bool IsGamepadActive() => Gamepad.current != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyLeftStickX(bool smooth = true) => Gamepad.current?.leftStick.x.ReadValue() ?? 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyLeftStickY(bool smooth = true) => Gamepad.current?.leftStick.y.ReadValue() ?? 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyRightStickX(bool smooth = true) => Gamepad.current?.rightStick.x.ReadValue() ?? 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyRightStickY(bool smooth = true) => Gamepad.current?.rightStick.y.ReadValue() ?? 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyRTrigger() => Gamepad.current?.rightTrigger.ReadValue() ?? 0f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static float GetJoyLTrigger() => Gamepad.current?.leftTrigger.ReadValue() ?? 0f;
}

public class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private void Awake() { instance = this; }

    /// <summary>The terrain's height under p, where there is terrain.</summary>
    public bool GetGroundHeight(Vector3 p, out float height)
    {
        bool hit = Physics.Raycast(new Vector3(p.x, 10000f, p.z), Vector3.down, out RaycastHit h, 20000f, LayerMask.GetMask("terrain"));
        height = hit ? h.point.y : m_waterLevel;
        return hit;
    }
}

/// <summary>The game's camera: behind and above the local player, with its own field of view.</summary>
public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    public Camera m_skyCamera;
    public float m_fov = 65f;
    public float m_distance = 4f;
    private AudioListener m_listner;

    private void Awake()
    {
        instance = this;
        m_listner = GetComponentInChildren<AudioListener>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        // The view is placed from the player's facing at m_distance every frame, with no mouse
        // orbit and no pulling in at obstacles, unlike Valheim's camera.
        var cam = GetComponent<Camera>();
        cam.fieldOfView = m_fov;
        cam.nearClipPlane = 0.3f;
        if (m_skyCamera) m_skyCamera.fieldOfView = m_fov;
        var p = Player.m_localPlayer;
        if (!p) return;
        Vector3 head = p.transform.position + Vector3.up * 1.8f;
        transform.position = head - p.transform.forward * m_distance + Vector3.up * 0.6f;
        transform.rotation = Quaternion.LookRotation(head - transform.position, Vector3.up);
        if (m_listner) m_listner.transform.position = head;
    }
}

public class Hud : MonoBehaviour
{
    public static Hud instance;
    public GameObject m_rootObject;

    private void Awake() { instance = this; }
    public bool IsVisible() => m_rootObject && m_rootObject.activeInHierarchy;

    /// <summary>The game refreshes its bars and icons here; nothing is drawn in this stand-in.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update() { }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center }
    public static MessageHud instance;
    private void Awake() { instance = this; }

    /// <summary>
    /// The text goes to standard output and amount and icon are ignored; Valheim shows the message
    /// on screen.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null) =>
        System.Console.WriteLine("[MessageHud " + type + "] " + text);
}

public class Terminal : MonoBehaviour
{
    public delegate void ConsoleEvent(ConsoleEventArgs args);
    public static readonly Dictionary<string, ConsoleCommand> commands = new Dictionary<string, ConsoleCommand>();

    public class ConsoleEventArgs
    {
        public string[] Args;
        public string FullLine;
        public Terminal Context;
    }

    public class ConsoleCommand
    {
        public readonly string Command, Description;
        public readonly bool IsCheat;
        readonly ConsoleEvent m_action;

        public ConsoleCommand(string command, string description, ConsoleEvent action, bool isCheat = false)
        {
            Command = command; Description = description; m_action = action; IsCheat = isCheat;
            commands[command.ToLowerInvariant()] = this;
        }

        public void RunAction(ConsoleEventArgs args) => m_action(args);
    }

    protected virtual void Awake() { InitTerminal(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitTerminal()
    {
        new ConsoleCommand("help", "Shows the commands", args =>
        {
            foreach (var c in commands.Values.OrderBy(c => c.Command)) args.Context.AddString(c.Command + " - " + c.Description);
        });
    }

    public void AddString(string text) => System.Console.WriteLine("[Console] " + text);

    /// <summary>Runs a typed line: its first word names the command.</summary>
    public void TryRunCommand(string text)
    {
        var parts = text.Trim().Split(new[] { ' ' }, System.StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0) return;
        // Cheat commands run here without any check of IsCheat, while Valheim refuses them until
        // cheats are enabled.
        if (commands.TryGetValue(parts[0].ToLowerInvariant(), out var cmd))
            cmd.RunAction(new ConsoleEventArgs { Args = parts, FullLine = text, Context = this });
        else
            AddString("Unknown command " + parts[0]);
    }
}

public class Console : Terminal
{
    public static Console instance;
    protected override void Awake() { instance = this; base.Awake(); }
    /// <summary>The console window stays closed; the host types into it directly.</summary>
    public static bool IsVisible() => false;
}

public class Chat : MonoBehaviour
{
    public static Chat instance;
    private void Awake() { instance = this; }
    public bool HasFocus() => false;
}

public class Menu : MonoBehaviour
{
    public static Menu instance;
    private void Awake() { instance = this; }
    public static bool IsVisible() => false;
}

public class InventoryGui : MonoBehaviour
{
    public static bool IsVisible() => false;
}

public class Minimap : MonoBehaviour
{
    public static bool IsOpen() => false;
}
