// Stand-in for the game's world start: one call, shared by the host and the tests, that loads a
// fresh scene with the net, the item database, the prefab scene, terrain and sea, the local player,
// camera, HUD and console, and the things the host can place.
using System.Collections.Generic;
using UnityEngine;

public static class ValheimWorld
{
    public static readonly string[] Ingredients = { "Bronze", "FineWood", "Resin", "LeatherScraps", "SurtlingCore", "Wood" };
    public static readonly string[] Effects = { "fx_bomb_explosion", "fx_fireball_explosion" };
    static readonly List<GameObject> EffectPrefabs = new List<GameObject>();

    /// <summary>Unloads the scene and starts the world, waking each part in the game's order.</summary>
    public static void Build()
    {
        EngineLoop.UnloadScene();
        new GameObject("_ZNet").AddComponent<ZNet>();

        var holder = new GameObject("_Prefabs");
        holder.SetActive(false);
        var items = new List<GameObject> { ItemPrefab(holder, "Club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 1, true) };
        foreach (var n in Ingredients) items.Add(ItemPrefab(holder, n, ItemDrop.ItemData.ItemType.Material, 50, false));
        var recipes = new List<Recipe>
        {
            MakeRecipe("Recipe_Club", items[0], Station(holder, "piece_workbench", "$piece_workbench")),
            MakeRecipe("Recipe_Bronze", items[1], Station(holder, "forge", "$piece_forge")),
        };

        var dbGo = new GameObject("_GameMain");
        dbGo.SetActive(false);
        var db = dbGo.AddComponent<ObjectDB>();
        db.m_items = items;
        db.m_recipes = recipes;
        dbGo.SetActive(true);

        var sceneGo = new GameObject("_ZNetScene");
        sceneGo.SetActive(false);
        var scene = sceneGo.AddComponent<ZNetScene>();
        scene.m_prefabs.AddRange(items);
        // The effect prefabs are assets in the game: made once, they outlive every world, so a
        // reference to one stays good after the next world is built.
        if (EffectPrefabs.Count == 0)
        {
            var fxHolder = new GameObject("_EffectPrefabs");
            fxHolder.SetActive(false);
            Object.DontDestroyOnLoad(fxHolder);
            foreach (var n in Effects)
            {
                var fx = new GameObject(n);
                fx.transform.SetParent(fxHolder.transform, false);
                fx.AddComponent<ParticleSystem>();
                EffectPrefabs.Add(fx);
            }
        }
        scene.m_prefabs.AddRange(EffectPrefabs);
        sceneGo.SetActive(true);

        new GameObject("_ZoneSystem").AddComponent<ZoneSystem>();
        // The ground is one flat box spanning -200 to 200 on x and z with its top at y 32, two
        // metres above the 30 m water level, in place of Valheim's heightmap terrain.
        var terrain = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        var ground = terrain.AddComponent<BoxCollider>();
        ground.center = new Vector3(0f, 16f, 0f);
        ground.size = new Vector3(400f, 32f, 400f);

        var player = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        player.SetActive(false);
        player.transform.position = new Vector3(0f, 32f, 0f);
        player.AddComponent<ZNetView>();
        player.AddComponent<Player>();
        player.AddComponent<PlayerController>();
        Box(player, new Vector3(0f, 0.9f, 0f), new Vector3(0.6f, 1.8f, 0.6f));
        player.SetActive(true);

        var camGo = new GameObject("Main Camera") { tag = "MainCamera" };
        camGo.SetActive(false);
        camGo.AddComponent<Camera>();
        var sky = new GameObject("SkyCamera").AddComponent<Camera>();
        sky.transform.SetParent(camGo.transform, false);
        new GameObject("Listener").AddComponent<AudioListener>().transform.SetParent(camGo.transform, false);
        camGo.AddComponent<GameCamera>().m_skyCamera = sky;
        camGo.SetActive(true);

        var hudGo = new GameObject("Hud");
        hudGo.SetActive(false);
        var root = new GameObject("hudroot");
        root.transform.SetParent(hudGo.transform, false);
        hudGo.AddComponent<Hud>().m_rootObject = root;
        hudGo.SetActive(true);

        var gui = new GameObject("_GUI");
        gui.AddComponent<MessageHud>();
        gui.AddComponent<Menu>();
        gui.AddComponent<InventoryGui>();
        gui.AddComponent<Minimap>();
        gui.AddComponent<Chat>();
        gui.AddComponent<Console>();
    }

    static GameObject ItemPrefab(GameObject holder, string name, ItemDrop.ItemData.ItemType type, int stack, bool model)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>();
        var drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
        drop.m_itemData.m_shared.m_itemType = type;
        drop.m_itemData.m_shared.m_maxStackSize = stack;
        drop.m_itemData.m_dropPrefab = go;
        Box(go, Vector3.zero, new Vector3(0.2f, 0.2f, 0.6f));
        if (model)
        {
            var mesh = GameObject.CreatePrimitive(PrimitiveType.Cube);
            Object.DestroyImmediate(mesh.GetComponent<Collider>());
            mesh.name = "model";
            mesh.transform.SetParent(go.transform, false);
            mesh.GetComponent<Renderer>().sharedMaterial = new Material(Shader.Find("Custom/Creature"));
        }
        return go;
    }

    static CraftingStation Station(GameObject holder, string name, string display)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder.transform, false);
        var s = go.AddComponent<CraftingStation>();
        s.m_name = display;
        return s;
    }

    static Recipe MakeRecipe(string name, GameObject item, CraftingStation station)
    {
        var r = ScriptableObject.CreateInstance<Recipe>();
        r.name = name;
        r.m_item = item.GetComponent<ItemDrop>();
        r.m_craftingStation = station;
        return r;
    }

    static BoxCollider Box(GameObject go, Vector3 center, Vector3 size)
    {
        var b = go.AddComponent<BoxCollider>();
        b.center = center;
        b.size = size;
        return b;
    }

    /// <summary>What the host's spawn command places at p: a creature, a tree or a wall.</summary>
    public static GameObject Spawn(string what, Vector3 p)
    {
        var go = new GameObject(what == "creature" ? "Creature" : what == "tree" ? "Tree" : "Wall");
        go.SetActive(false);
        go.transform.position = p;
        if (what == "creature")
        {
            go.layer = LayerMask.NameToLayer("character");
            go.AddComponent<Character>();
            Box(go, new Vector3(0f, 0.8f, 0f), new Vector3(0.8f, 1.6f, 0.8f));
        }
        else if (what == "tree")
        {
            go.layer = LayerMask.NameToLayer("static_solid");
            go.AddComponent<TreeBase>();
            Box(go, new Vector3(0f, 4f, 0f), new Vector3(0.6f, 8f, 0.6f));
        }
        else if (what == "wall")
        {
            go.layer = LayerMask.NameToLayer("piece");
            go.AddComponent<Piece>();
            Box(go, new Vector3(0f, 5f, 0f), new Vector3(10f, 10f, 1f));
        }
        else
        {
            Object.DestroyImmediate(go);
            return null;
        }
        go.SetActive(true);
        return go;
    }
}
