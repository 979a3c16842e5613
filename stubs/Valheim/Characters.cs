// Stand-in for the game's characters and what they hit: Character with health, Humanoid with its
// inventory and right hand, the local Player and its PlayerController, damage through HitData and
// IDestructible, and a tree that only chop hurts.
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Damage here lowers health at once and slides the transform by the push, a swing only logs, and
/// the player walks by moving its transform directly. Valheim's characters also apply damage
/// modifiers and stagger, and they attack through animations.
/// </summary>
public interface IDestructible
{
    void Damage(HitData hit);
}

public class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public float m_pushForce;
    Character m_attacker;
    public void SetAttacker(Character attacker) => m_attacker = attacker;
}

public class Character : MonoBehaviour, IDestructible
{
    public float m_health = 100f;
    public Transform m_eye;
    protected bool m_crouchToggled;

    protected virtual void Awake()
    {
        if (!m_eye)
        {
            m_eye = new GameObject("EyePos").transform;
            m_eye.SetParent(transform, false);
            m_eye.localPosition = new Vector3(0f, 1.6f, 0f);
        }
    }

    public float GetHealth() => m_health;
    public bool IsDead() => m_health <= 0f;
    public bool IsCrouching() => m_crouchToggled;
    public void SetCrouch(bool crouch) => m_crouchToggled = crouch;

    /// <summary>Loses health by all but chop and pickaxe, and is pushed along the hit.</summary>
    public virtual void Damage(HitData hit)
    {
        if (IsDead()) return;
        m_health -= hit.m_damage.GetTotalDamage();
        Vector3 push = Vector3.ProjectOnPlane(hit.m_dir, Vector3.up).normalized * (hit.m_pushForce * 0.01f);
        transform.position += push;
    }
}

public class Humanoid : Character
{
    protected Inventory m_inventory = new Inventory();
    protected ItemDrop.ItemData m_rightItem;

    public ItemDrop.ItemData RightItem => m_rightItem;
    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null || !m_inventory.GetAllItems().Contains(item)) return false;
        if (m_rightItem != null) m_rightItem.m_equipped = false;
        m_rightItem = item;
        item.m_equipped = true;
        return true;
    }

    /// <summary>A swing with the right-hand item; there is none to swing without one.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (m_rightItem == null || IsDead()) return false;
        Debug.Log("Attack with " + m_rightItem.m_shared.m_name);
        return true;
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    Vector3 m_moveDir;
    bool m_attack, m_run;
    public const float WalkSpeed = 4f, RunSpeed = 7f;

    protected override void Awake()
    {
        base.Awake();
        m_localPlayer = this;
    }

    private void OnDestroy()
    {
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void Message(MessageHud.MessageType type, string msg)
    {
        if (MessageHud.instance) MessageHud.instance.ShowMessage(type, msg);
    }

    public bool InWater() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel;
    public bool IsSwimming() => ZoneSystem.instance && transform.position.y < ZoneSystem.instance.m_waterLevel - 1.5f;

    public void SetControls(Vector3 movedir, bool attack, bool run)
    {
        m_moveDir = movedir;
        m_attack |= attack;
        m_run = run;
    }

    /// <summary>Whether the player acts on its controls now.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !IsDead() && !Menu.IsVisible() && !Console.IsVisible() && !InventoryGui.IsVisible();

    private void Update()
    {
        bool take = TakeInput();
        if (take)
        {
            Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
            Vector3 right = Vector3.Cross(Vector3.up, fwd);
            Vector3 move = fwd * m_moveDir.z + right * m_moveDir.x;
            transform.position += Vector3.ClampMagnitude(move, 1f) * ((m_run ? RunSpeed : WalkSpeed) * Time.deltaTime);
            if (m_attack) StartAttack(null, false);
        }
        m_attack = false;
    }
}

/// <summary>Reads the game's buttons into the local player's controls.</summary>
public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static bool m_invertMouse;
    Player m_character;

    private void Awake() { m_character = GetComponent<Player>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool TakeInput() => !Console.IsVisible() && !Menu.IsVisible() && !(Chat.instance && Chat.instance.HasFocus());

    private void Update()
    {
        if (!m_character) return;
        if (!TakeInput())
        {
            m_character.SetControls(Vector3.zero, false, false);
            return;
        }
        var move = new Vector3((ZInput.GetButton("Right") ? 1 : 0) - (ZInput.GetButton("Left") ? 1 : 0), 0f,
            (ZInput.GetButton("Forward") ? 1 : 0) - (ZInput.GetButton("Backward") ? 1 : 0));
        move += new Vector3(ZInput.GetJoyLeftStickX(), 0f, -ZInput.GetJoyLeftStickY());
        bool attack = ZInput.GetButtonDown("Attack") || ZInput.GetButtonDown("JoyAttack");
        m_character.SetControls(move, attack, ZInput.GetButton("Run") || ZInput.GetButton("JoyRun"));
    }
}

/// <summary>A tree: only chop hurts it, and it falls at no health.</summary>
public class TreeBase : MonoBehaviour, IDestructible
{
    public float m_health = 100f;

    public void Damage(HitData hit)
    {
        if (m_health <= 0f) return;
        m_health -= hit.m_damage.m_chop;
        if (m_health <= 0f)
        {
            Debug.Log(name + " falls");
            Destroy(gameObject);
        }
    }
}
