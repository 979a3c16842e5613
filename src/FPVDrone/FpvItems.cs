/*
 * Creates the drone and remote items at runtime by cloning the game's Club prefab, giving each its
 * own shared data, model and box collider. It then adds them, with crafting recipes, to ObjectDB
 * and ZNetScene. Harmony postfixes on ObjectDB Awake and CopyOtherDB call Register, and one on
 * ZNetScene Awake calls RegisterScene, so every database copy and scene lookup knows the items.
 * Ensure builds the prefabs once and keeps them in static fields that later calls reuse. A prefix
 * on Humanoid.StartAttack turns an attack with the remote into a drone launch, and a console
 * command hands the items out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace FPVDrone
{
    static class FpvItems
    {
        /// <summary>
        /// Built prefabs. Both are null until Ensure succeeds, and they are reset to null on
        /// failure so that a later call tries again.
        /// </summary>
        internal static GameObject Drone, Remote;

        internal const string DroneName = "FPVDrone", RemoteName = "FPVRemote";
        internal const string DroneDisplay = "FPV drone", RemoteDisplay = "FPV remote";

        /// <summary>
        /// Stable hash of the remote's prefab name.
        /// </summary>
        internal static int RemoteHash => RemoteName.GetStableHashCode();

        // Also match on the display name: every client builds its own copies of
        // these objects, so a drone thrown by someone else and shown to you is
        // never the object you hold locally.
        internal static bool IsRemote(ItemDrop.ItemData item) =>
            item?.m_dropPrefab ? item.m_dropPrefab.name == RemoteName : item?.m_shared?.m_name == RemoteDisplay;

        /// <summary>
        /// Same matching rule as IsRemote, for the drone.
        /// </summary>
        internal static bool IsDrone(ItemDrop.ItemData item) =>
            item?.m_dropPrefab ? item.m_dropPrefab.name == DroneName : item?.m_shared?.m_name == DroneDisplay;

        internal static void Ensure(ObjectDB db)
        {
            // Runs only once. Later calls return at once while both prefabs exist.
            if (Drone && Remote) return;
            var club = db.GetItemPrefab("Club");
            if (!club)
            {
                FpvPlugin.Error("Club prefab not found, items not created");
                return;
            }
            try
            {
                // Icons are built first because SetupShared reads FpvAssets.DroneIcon and
                // RemoteIcon.
                FpvAssets.MakeIcons();

                Drone = Clone(club, DroneName);
                SetupShared(Drone, DroneDisplay,
                    "A kamikaze FPV quad with a PG-7L warhead. Equip the FPV remote and attack to launch it.",
                    ItemDrop.ItemData.ItemType.Consumable, Cfg.DroneWeight.Value, 5, FpvAssets.DroneIcon);
                Dress(Drone, FpvAssets.NewDrone(), 0f);

                Remote = Clone(club, RemoteName);
                SetupShared(Remote, RemoteDisplay,
                    "Radio for FPV drones. Attack to launch a drone from your bag.\n" +
                    "In flight: mouse look, W fly to the crosshair, A/D strafe, Space/Ctrl up/down, Shift fast, LMB detonate, T mode (assist/angle/acro), V chase cam, E disconnect.",
                    ItemDrop.ItemData.ItemType.OneHandedWeapon, Cfg.RemoteWeight.Value, 1, FpvAssets.RemoteIcon);
                // Remote-only tuning: held like a pistol, with no damage, durability, repair,
                // blocking or skill.
                var shared = Remote.GetComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_animationState = ItemDrop.ItemData.AnimationState.HoldingPistol;
                shared.m_damages = default;
                shared.m_useDurability = false;
                shared.m_canBeReparied = false;
                shared.m_blockPower = 0;
                shared.m_skillType = Skills.SkillType.None;
                Dress(Remote, FpvAssets.NewRemote(), 0f);

                FpvPlugin.Log("FPV items ready");
            }
            catch (Exception e)
            {
                FpvPlugin.Error("Failed to create FPV items: " + e);
                // Both are cleared so a half-built pair is never registered, and the next Ensure
                // call rebuilds them.
                Remote = null;
                Drone = null;
            }
        }

        /// <summary>
        /// The original is deactivated during Instantiate, so the clone starts inactive and its
        /// scripts do not wake until it is set up. The original's state is put back right after.
        /// Every copied ZNetView is removed and a single new one is added to the root.
        /// </summary>
        static GameObject Clone(GameObject original, string name)
        {
            bool active = original.activeSelf;
            original.SetActive(false);
            var go = UnityEngine.Object.Instantiate(original);
            original.SetActive(active);
            go.name = name;
            // DestroyImmediate rather than Destroy, because the clone is changed and used within
            // the same call.
            foreach (var zn in go.GetComponentsInChildren<ZNetView>(true))
                UnityEngine.Object.DestroyImmediate(zn);
            go.AddComponent<ZNetView>();
            go.transform.SetParent(FpvAssets.PrefabHolder, false);
            go.SetActive(true);
            return go;
        }

        static void SetupShared(GameObject go, string display, string desc, ItemDrop.ItemData.ItemType type,
            float weight, int stack, Sprite icon)
        {
            var drop = go.GetComponent<ItemDrop>();
            var srcShared = drop.m_itemData.m_shared;
            // Shallow copy of all SharedData fields by reflection, so the edits below go to a new
            // object and not to the club's shared data. Reference fields such as arrays still
            // point at the club's. m_icons is replaced only when an icon is given.
            var sh = new ItemDrop.ItemData.SharedData();
            foreach (var f in typeof(ItemDrop.ItemData.SharedData).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
                f.SetValue(sh, f.GetValue(srcShared));
            sh.m_name = display;
            sh.m_description = desc;
            sh.m_itemType = type;
            sh.m_weight = weight;
            sh.m_maxStackSize = stack;
            sh.m_maxQuality = 1;
            sh.m_variants = 0;
            sh.m_teleportable = true;
            sh.m_value = 0;
            if (icon) sh.m_icons = new Sprite[] { icon };
            // A fresh ItemData whose m_dropPrefab is the clone. IsRemote and IsDrone match on that
            // prefab's name.
            drop.m_itemData = new ItemDrop.ItemData
            {
                m_shared = sh,
                m_stack = 1,
                m_quality = 1,
                m_durability = sh.m_maxDurability,
                m_dropPrefab = go
            };
            drop.m_autoPickup = false;
        }

        // Wrap the model in "attach", lifted by lift above the prefab origin, and
        // fit a box collider around it.
        static void Dress(GameObject go, GameObject model, float lift)
        {
            // Children are destroyed from last to first, because each removal shifts the indices
            // of those after it.
            for (int i = go.transform.childCount - 1; i >= 0; i--)
                UnityEngine.Object.DestroyImmediate(go.transform.GetChild(i).gameObject);
            foreach (var c in go.GetComponents<Collider>())
                UnityEngine.Object.DestroyImmediate(c);
            foreach (var r in go.GetComponents<Renderer>())
                UnityEngine.Object.DestroyImmediate(r);

            // An empty "attach_back" child sits next to "attach", which holds the model.
            new GameObject("attach_back").transform.SetParent(go.transform, false);
            var attach = new GameObject("attach");
            attach.transform.SetParent(go.transform, false);
            model.transform.SetParent(attach.transform, false);
            model.transform.localPosition = new Vector3(0f, lift, 0f);

            // Every new child is put on the prefab's layer.
            int layer = go.layer;
            foreach (var t in attach.GetComponentsInChildren<Transform>(true))
                t.gameObject.layer = layer;

            var b = LocalBounds(go.transform, model);
            var col = go.AddComponent<BoxCollider>();
            col.center = b.center;
            // Each axis is at least 5 cm, so a flat or empty model still gets a usable collider.
            col.size = Vector3.Max(b.size, new Vector3(0.05f, 0.05f, 0.05f));
        }

        /// <summary>
        /// Puts the eight corners of every mesh's bounds into the local space of space and grows a
        /// box around them. Missing meshes are skipped. With no mesh at all, the result is a
        /// zero-size box at the origin.
        /// </summary>
        internal static Bounds LocalBounds(Transform space, GameObject model)
        {
            var b = new Bounds();
            // The first corner seeds the box. Otherwise the default bounds would wrongly include
            // the origin.
            bool first = false;
            foreach (var mf in model.GetComponentsInChildren<MeshFilter>(true))
            {
                if (!mf.sharedMesh) continue;
                var mb = mf.sharedMesh.bounds;
                var m = space.worldToLocalMatrix * mf.transform.localToWorldMatrix;
                for (int i = 0; i < 8; i++)
                {
                    // Bits 0, 1 and 2 of i choose -1 or +1 on x, y and z. Example: i=5 (binary
                    // 101) gives (+1,-1,+1).
                    var corner = mb.center + Vector3.Scale(mb.extents,
                        new Vector3(i & 1, (i >> 1) & 1, (i >> 2) & 1) * 2f - Vector3.one);
                    var p = m.MultiplyPoint3x4(corner);
                    if (!first) { b = new Bounds(p, Vector3.zero); first = true; }
                    else b.Encapsulate(p);
                }
            }
            return b;
        }

        internal static void Register(ObjectDB db)
        {
            Ensure(db);
            if (!Drone || !Remote) return;
            bool added = false;
            // Only adds prefabs not already listed, since Register can run many times on the same
            // database.
            foreach (var go in new[] { Drone, Remote })
                if (!db.m_items.Contains(go))
                {
                    db.m_items.Add(go);
                    added = true;
                }
            if (added)
                AccessTools.Method(typeof(ObjectDB), "UpdateRegisters")?.Invoke(db, null);
            AddRecipe(db, "Recipe_FPVDrone", Drone, Cfg.DroneRecipe.Value, Cfg.DroneStation.Value, Cfg.DroneStationLevel.Value);
            AddRecipe(db, "Recipe_FPVRemote", Remote, Cfg.RemoteRecipe.Value, Cfg.RemoteStation.Value, Cfg.RemoteStationLevel.Value);
            // If a scene already exists, it is updated now. Otherwise the ZNetScene Awake postfix
            // does it later.
            if (ZNetScene.instance) RegisterScene(ZNetScene.instance);
        }

        // m_namedPrefabs is filled in ZNetScene.Awake, so a prefab added later is
        // missing from the lookup unless it is put there by hand.
        internal static void RegisterScene(ZNetScene scene)
        {
            // Private field read by reflection. If it is missing, only m_prefabs is updated.
            var named = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs")
                ?.GetValue(scene) as Dictionary<int, GameObject>;
            foreach (var go in new[] { Drone, Remote })
            {
                if (!go) continue;
                if (!scene.m_prefabs.Contains(go)) scene.m_prefabs.Add(go);
                // Keyed by the stable hash of the prefab name, overwriting any earlier entry.
                if (named != null) named[go.name.GetStableHashCode()] = go;
            }
        }

        /// <summary>
        /// spec is "Prefab:count" pairs separated by commas. For example, "Wood:5,Resin:2" gives
        /// two requirements. Unknown prefabs or bad counts are warned about and skipped, and an
        /// empty spec gives a recipe with no requirements. An existing recipe with the same id
        /// stops it, so repeated calls add nothing.
        /// </summary>
        static void AddRecipe(ObjectDB db, string id, GameObject item, string spec, string station, int level)
        {
            if (db.m_recipes.Exists(r => r && r.name == id)) return;
            var reqs = new List<Piece.Requirement>();
            foreach (var part in (spec ?? "").Split(','))
            {
                var kv = part.Split(':');
                if (kv.Length != 2) continue;
                var prefab = db.GetItemPrefab(kv[0].Trim())?.GetComponent<ItemDrop>();
                if (!prefab || !int.TryParse(kv[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var n))
                {
                    FpvPlugin.Warn(id + ": unknown ingredient '" + part + "'");
                    continue;
                }
                reqs.Add(new Piece.Requirement { m_resItem = prefab, m_amount = n, m_recover = true });
            }
            var recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = id;
            recipe.m_item = item.GetComponent<ItemDrop>();
            recipe.m_amount = 1;
            recipe.m_enabled = true;
            // A level below 1 is raised to 1.
            recipe.m_minStationLevel = Mathf.Max(1, level);
            recipe.m_resources = reqs.ToArray();
            recipe.m_craftingStation = FindStation(db, station);
            // DontDestroyOnLoad keeps the recipe object alive across scene loads.
            UnityEngine.Object.DontDestroyOnLoad(recipe);
            db.m_recipes.Add(recipe);
        }

        /// <summary>
        /// Finds a station by scanning the stations already used by recipes. A match is the exact
        /// lowercase name, "piece_" plus the name, or any name containing it; the first match in
        /// recipe order wins. For example, "workbench" matches "piece_workbench".
        /// </summary>
        static CraftingStation FindStation(ObjectDB db, string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            var want = name.Trim().ToLowerInvariant();
            foreach (var r in db.m_recipes)
            {
                var s = r ? r.m_craftingStation : null;
                if (!s) continue;
                var n = s.name.ToLowerInvariant();
                if (n == want || n == "piece_" + want || n.Contains(want)) return s;
            }
            // Returning null leaves the recipe with no station.
            FpvPlugin.Warn("Crafting station '" + name + "' not found, recipe is craftable anywhere");
            return null;
        }
    }

    [HarmonyPatch]
    static class ItemPatches
    {
        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "Awake")]
        static void DbAwake(ObjectDB __instance) => FpvItems.Register(__instance);

        [HarmonyPostfix, HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static void DbCopy(ObjectDB __instance) => FpvItems.Register(__instance);

        // Makes sure the items exist and are known to the scene whenever the
        // scene starts.
        [HarmonyPostfix, HarmonyPatch(typeof(ZNetScene), "Awake")]
        static void SceneAwake(ZNetScene __instance)
        {
            if (ObjectDB.instance) FpvItems.Ensure(ObjectDB.instance);
            FpvItems.RegisterScene(__instance);
        }

        // Holding the remote and attacking doesn't swing the stick: it launches a
        // drone instead.
        [HarmonyPrefix, HarmonyPatch(typeof(Humanoid), "StartAttack")]
        static bool StartAttack(Humanoid __instance, ref bool __result)
        {
            // Only the local player holding the remote in the right hand is intercepted. Everyone
            // else runs the normal attack.
            if (__instance != Player.m_localPlayer || !FpvItems.IsRemote(__instance.RightItem)) return true;
            // With __result false and a false return, the original StartAttack is skipped and
            // reports that no attack started.
            __result = false;
            FpvSession.TryLaunch(__instance as Player);
            return false;
        }

        [HarmonyPostfix, HarmonyPatch(typeof(Terminal), "InitTerminal")]
        static void Commands()
        {
            new Terminal.ConsoleCommand("fpvgive", "Give an FPV remote and 3 drones", args =>
            {
                var p = Player.m_localPlayer;
                // Does nothing without a local player or before the drone prefab exists.
                if (!p || !FpvItems.Drone) return;
                p.GetInventory().AddItem(FpvItems.Remote, 1);
                p.GetInventory().AddItem(FpvItems.Drone, 3);
                args.Context.AddString("FPV remote and 3 drones added");
            }, true);
        }
    }
}
