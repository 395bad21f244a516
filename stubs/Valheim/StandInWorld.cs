// Stand-in of the game (assembly_valheim): the plain start of the game's world, for the host to
// call in place of the game's own scene loading. First the start menu sets up its ObjectDB by
// copying the ObjectDB prefab (ObjectDB.CopyOtherDB, as FejdStartup does). Then the main scene
// comes alive in the game's order:
// ZNetScene with its prefabs, ObjectDB with its items and recipes, ZoneSystem with its locations,
// the Hud and the BuildUi, each awoken (by the engine, as its object becomes active) and then
// started (on the first frame); then a local Player spawns, carrying a Hammer and a Cultivator and
// the building materials, with the Hammer in hand.
using System.Collections.Generic;
using UnityEngine;

public static class StandInWorld
{
    public static ZNetScene NetScene { get; private set; }
    public static ObjectDB ObjectDB { get; private set; }
    public static GameObject Ground { get; private set; }

    /// <summary>What the local player carries when spawned, by item prefab name.</summary>
    public static readonly KeyValuePair<string, int>[] StartingItems =
    {
        new KeyValuePair<string, int>("Hammer", 1),
        new KeyValuePair<string, int>("Cultivator", 1),
        new KeyValuePair<string, int>("Wood", 50),
        new KeyValuePair<string, int>("Stone", 50),
        new KeyValuePair<string, int>("FineWood", 20),
        new KeyValuePair<string, int>("Resin", 20),
    };

    /// <summary>The start menu's object, whose ObjectDB is a copy of the prefab's; it goes when the main scene has loaded.</summary>
    public static GameObject Menu { get; private set; }

    /// <summary>The ObjectDB prefab (a template, never awake) that the menu copies.</summary>
    public static ObjectDB ObjectDBPrefab { get; private set; }

    /// <summary>Starts the world: the menu, the main scene's systems, then the local player. Call
    /// after the plug-in (if any) has loaded; the host steps frames afterwards with EngineLoop.Step.</summary>
    public static Player Start()
    {
        StartMenu();
        StartScene();
        return SpawnPlayer();
    }

    /// <summary>Builds the content and starts the menu: an ObjectDB added to the menu's object,
    /// which then copies the ObjectDB prefab's items and recipes (CopyOtherDB); then one frame.</summary>
    public static void StartMenu()
    {
        StandInContent.Build();
        GameObject prefab = new GameObject("ObjectDB");
        prefab.transform.SetParent(StandInContent.PrefabRoot.transform, false);
        ObjectDBPrefab = prefab.AddComponent<ObjectDB>();
        ObjectDBPrefab.m_items = new List<GameObject>(StandInContent.Items);
        ObjectDBPrefab.m_recipes = new List<Recipe>(StandInContent.Recipes);

        Menu = new GameObject("_FejdStartup");
        ObjectDB menuDB = Menu.AddComponent<ObjectDB>();
        menuDB.CopyOtherDB(ObjectDBPrefab);
        EngineLoop.Step(1);
    }

    /// <summary>The main scene without the player: ground, ZNetScene, ObjectDB, ZoneSystem, Hud and
    /// BuildUi, each awoken in that order; then the menu goes, and one frame starts each system.</summary>
    public static void StartScene()
    {
        if (StandInContent.PrefabRoot == null)
        {
            StandInContent.Build();
        }
        MakeGround();

        NetScene = Create<ZNetScene>("_NetScene", scene =>
        {
            scene.m_prefabs = new List<GameObject>(StandInContent.NetPrefabs);
            scene.m_nonNetViewPrefabs = new List<GameObject>(StandInContent.NonNetViewPrefabs);
        });
        ObjectDB = Create<ObjectDB>("_GameMain_ObjectDB", db =>
        {
            db.m_items = new List<GameObject>(StandInContent.Items);
            db.m_recipes = new List<Recipe>(StandInContent.Recipes);
        });
        Create<ZoneSystem>("_ZoneSystem", zones =>
        {
            zones.m_locations = new List<ZoneSystem.ZoneLocation>(StandInContent.Locations);
        });
        Create<Hud>("_Hud", null);
        Create<BuildUi>("_BuildUi", null);

        if (Menu != null)
        {
            Object.Destroy(Menu);
            Menu = null;
        }
        EngineLoop.Step(1);
    }

    /// <summary>Spawns the local player at the origin, gives the starting items, takes the Hammer in
    /// hand and calls OnSpawned, as the game does once the world is loaded.</summary>
    public static Player SpawnPlayer()
    {
        GameObject go = Object.Instantiate(StandInContent.PlayerPrefab, Vector3.zero, Quaternion.identity);
        Player player = go.GetComponent<Player>();
        Player.m_localPlayer = player;

        ItemDrop.ItemData hammer = null;
        foreach (KeyValuePair<string, int> entry in StartingItems)
        {
            GameObject prefab = ObjectDB.GetItemPrefab(entry.Key);
            ItemDrop.ItemData item = player.GetInventory().AddItem(prefab, entry.Value);
            if (entry.Key == "Hammer")
            {
                hammer = item;
            }
        }
        if (hammer != null)
        {
            player.EquipItem(hammer, false);
        }
        player.OnSpawned();
        return player;
    }

    // A system's object is made inactive, filled, then activated, so the engine calls its Awake
    // with its fields set, as when the game's scene loads.
    private static T Create<T>(string name, System.Action<T> fill) where T : MonoBehaviour
    {
        GameObject go = new GameObject(name);
        go.SetActive(false);
        T component = go.AddComponent<T>();
        fill?.Invoke(component);
        go.SetActive(true);
        return component;
    }

    private static void MakeGround()
    {
        Ground = new GameObject("Terrain");
        Ground.layer = LayerMask.NameToLayer("terrain");
        Ground.AddComponent<Heightmap>();
        BoxCollider collider = Ground.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, -0.5f, 0f);
        collider.size = new Vector3(1000f, 1f, 1000f);
    }
}
