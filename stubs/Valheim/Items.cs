// Stand-in for the game's items, recipes, object database and prefab scene: ItemDrop with its
// data, Inventory with stacking, ObjectDB and ZNetScene with their name lookups.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Imitates the game's item data, inventory, recipes and the two prefab registries with plain lists
/// and dictionaries. Item copies come from MemberwiseClone, so each copy shares its SharedData with
/// its source. ObjectDB and ZNetScene set a static instance in Awake and key their prefabs by
/// GetStableHashCode of the GameObject name. A later prefab with the same name replaces an earlier
/// one, and an unknown name gives null.
/// </summary>
public static class Skills
{
    public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Blocking, Axes, Bows, Unarmed = 11, Pickaxes }
}

public struct DamageTypes
{
    public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    /// <summary>What hurts a living thing: everything but chop and pickaxe.</summary>
    public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();
    public bool m_autoPickup = true;

    public class ItemData
    {
        public enum ItemType { None, Material, Consumable, OneHandedWeapon, Bow, Shield, Helmet, Chest, Ammo = 9, Customization, Legs, Hands, Trophy, TwoHandedWeapon, Torch, Misc, Shoulder, Utility, Tool }
        public enum AnimationState { Unarmed, OneHanded, TwoHandedClub, Bow, Shield, Torch, LeftTorch, Atgeir, TwoHandedAxe, FishingRod, Crossbow, Knives, Staves, Greatsword, MagicItem, DualAxes, HoldingPistol }

        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Misc;
            public Sprite[] m_icons = new Sprite[0];
            public float m_weight = 1f;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public int m_variants;
            public bool m_teleportable = true;
            public int m_value;
            public AnimationState m_animationState = AnimationState.OneHanded;
            public DamageTypes m_damages;
            public bool m_useDurability;
            public float m_maxDurability = 100f;
            public bool m_canBeReparied = true;
            public float m_blockPower = 10f;
            public Skills.SkillType m_skillType = Skills.SkillType.Swords;
        }

        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;
        public float m_durability = 100f;
        public bool m_equipped;
        public GameObject m_dropPrefab;

        public ItemData Clone() => (ItemData)MemberwiseClone();
    }

    /// <summary>A copy of the item's prefab lying in the world, holding amount of it.</summary>
    public static ItemDrop DropItem(ItemData item, int amount, Vector3 position, Quaternion rotation)
    {
        GameObject go = Instantiate(item.m_dropPrefab, position, rotation);
        go.SetActive(true);
        var drop = go.GetComponent<ItemDrop>();
        drop.m_itemData = item.Clone();
        drop.m_itemData.m_stack = amount;
        drop.m_itemData.m_equipped = false;
        return drop;
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public List<ItemDrop.ItemData> GetAllItems() => m_inventory;

    /// <summary>Adds amount of the prefab's item, filling partial stacks first.</summary>
    public bool AddItem(GameObject prefab, int amount)
    {
        var drop = prefab ? prefab.GetComponent<ItemDrop>() : null;
        if (drop == null || amount <= 0) return false;
        int max = Math.Max(1, drop.m_itemData.m_shared.m_maxStackSize);
        foreach (var it in m_inventory.Where(i => i.m_dropPrefab == prefab && i.m_stack < max))
        {
            int n = Math.Min(amount, max - it.m_stack);
            it.m_stack += n;
            amount -= n;
        }
        while (amount > 0)
        {
            var it = drop.m_itemData.Clone();
            it.m_dropPrefab = prefab;
            it.m_stack = Math.Min(amount, max);
            it.m_equipped = false;
            amount -= it.m_stack;
            m_inventory.Add(it);
        }
        return true;
    }

    public bool RemoveItem(ItemDrop.ItemData item, int amount)
    {
        if (!m_inventory.Contains(item)) return false;
        item.m_stack -= Math.Min(amount, item.m_stack);
        if (item.m_stack <= 0) m_inventory.Remove(item);
        return true;
    }
}

public class Piece : MonoBehaviour
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public bool m_recover = true;
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    readonly Dictionary<int, GameObject> m_itemByHash = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        UpdateRegisters();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        UpdateRegisters();
    }

    private void UpdateRegisters()
    {
        m_itemByHash.Clear();
        foreach (var go in m_items) if (go) m_itemByHash[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetItemPrefab(string name) => m_itemByHash.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new Dictionary<int, GameObject>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        instance = this;
        foreach (var go in m_prefabs) if (go) m_namedPrefabs[go.name.GetStableHashCode()] = go;
    }

    public GameObject GetPrefab(string name) => m_namedPrefabs.TryGetValue(name.GetStableHashCode(), out var go) ? go : null;
}
