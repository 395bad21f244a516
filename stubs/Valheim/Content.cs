// Stand-in of the game (assembly_valheim): the game's vanilla content that the plug-in looks up by
// name, built in code: build pieces with their Piece, WearNTear, Chair, Container and Fireplace
// values; items and their recipes; the Hammer and Cultivator with their piece tables; trees, logs,
// saplings and bushes; the sfx_/vfx_ effects; the Hildir_camp location; the player.
// Every model is a blank one (a unit box), as for the plug-in's own placeholder art. The prefabs are
// templates: children of one inactive root object, so that none awakes until it is instantiated.
// Tables.cs beside this file holds the lists of names and values; this file has the builders.
using System;
using System.Collections.Generic;
using UnityEngine;
using SoftReferenceableAssets;

public static partial class StandInContent
{
    /// <summary>The inactive object that holds every template.</summary>
    public static GameObject PrefabRoot { get; private set; }

    /// <summary>ZNetScene.m_prefabs: pieces, items, trees, effects, the player.</summary>
    public static readonly List<GameObject> NetPrefabs = new List<GameObject>();

    /// <summary>ZNetScene.m_nonNetViewPrefabs.</summary>
    public static readonly List<GameObject> NonNetViewPrefabs = new List<GameObject>();

    /// <summary>ObjectDB.m_items.</summary>
    public static readonly List<GameObject> Items = new List<GameObject>();

    /// <summary>ObjectDB.m_recipes.</summary>
    public static readonly List<Recipe> Recipes = new List<Recipe>();

    /// <summary>ZoneSystem.m_locations.</summary>
    public static readonly List<ZoneSystem.ZoneLocation> Locations = new List<ZoneSystem.ZoneLocation>();

    public static GameObject PlayerPrefab { get; private set; }

    private static readonly Dictionary<string, GameObject> s_byName = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);

    /// <summary>A template (or the Hildir_camp asset once loaded) by name, or null.</summary>
    public static GameObject Get(string name)
    {
        // The lookup ignores case, unlike ZNetScene.GetPrefab in the game, which matches the exact
        // name by its stable hash. A template destroyed since Build also gives null here, through
        // Unity's overloaded null check on the stored object.
        return name != null && s_byName.TryGetValue(name, out GameObject prefab) && prefab != null ? prefab : null;
    }

    /// <summary>Makes every template anew (the engine's objects are gone after EngineLoop.Reset).</summary>
    public static void Build()
    {
        NetPrefabs.Clear();
        NonNetViewPrefabs.Clear();
        Items.Clear();
        Recipes.Clear();
        Locations.Clear();
        s_byName.Clear();

        PrefabRoot = new GameObject("_StandInPrefabs");
        PrefabRoot.SetActive(false);
        UnityEngine.Object.DontDestroyOnLoad(PrefabRoot);

        BuildEffects();
        BuildItems();
        BuildStations();
        BuildPieces();
        BuildNature();
        BuildTools();
        BuildRecipes();
        BuildLocations();
        BuildPlayer();
    }

    // ---------------------------------------------------------------- building blocks

    private static GameObject NewPrefab(string name, string layer, bool net = true, bool listed = true)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(PrefabRoot.transform, false);
        int layerIndex = LayerMask.NameToLayer(layer);
        if (layerIndex >= 0)
        {
            go.layer = layerIndex;
        }
        if (net)
        {
            go.AddComponent<ZNetView>().m_persistent = true;
            NetPrefabs.Add(go);
        }
        else if (listed)
        {
            NonNetViewPrefabs.Add(go);
        }
        s_byName[name] = go;
        return go;
    }

    private static Mesh BoxMesh(string name, Vector3 size, Vector3 center)
    {
        Vector3[] vertices = new Vector3[8];
        for (int i = 0; i < 8; i++)
        {
            vertices[i] = center + new Vector3(
                ((i & 1) == 0 ? -0.5f : 0.5f) * size.x,
                ((i & 2) == 0 ? -0.5f : 0.5f) * size.y,
                ((i & 4) == 0 ? -0.5f : 0.5f) * size.z);
        }
        // The box mesh gets only vertices and triangles, with no normals or UVs, whereas the
        // game's models carry both.
        Mesh mesh = new Mesh { name = name };
        mesh.vertices = vertices;
        mesh.triangles = new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
        };
        mesh.RecalculateBounds();
        return mesh;
    }

    private static readonly Dictionary<string, Material> s_materials = new Dictionary<string, Material>();

    /// <summary>One shared material per name, of the given shader, with a small main texture.</summary>
    private static Material SharedMaterial(string name, string shader, Color color)
    {
        string key = shader + "|" + name;
        if (s_materials.TryGetValue(key, out Material material) && material != null)
        {
            return material;
        }
        material = new Material(Shader.Find(shader)) { name = name };
        material.SetColor("_Color", color);
        Texture2D texture = new Texture2D(4, 4) { name = name + "_d" };
        material.SetTexture("_MainTex", texture);
        s_materials[key] = material;
        return material;
    }

    /// <summary>A child with a box mesh and renderer; the box's bottom sits on the parent's origin.</summary>
    private static GameObject AddModel(GameObject parent, string childName, Vector3 size, Material material)
    {
        GameObject model = new GameObject(childName);
        model.transform.SetParent(parent.transform, false);
        model.layer = parent.layer;
        Vector3 center = new Vector3(0f, size.y * 0.5f, 0f);
        model.AddComponent<MeshFilter>().sharedMesh = BoxMesh(parent.name + "_" + childName, size, center);
        model.AddComponent<MeshRenderer>().sharedMaterials = new[] { material };
        return model;
    }

    private static MeshCollider AddMeshCollider(GameObject model)
    {
        MeshCollider collider = model.AddComponent<MeshCollider>();
        collider.sharedMesh = model.GetComponent<MeshFilter>().sharedMesh;
        return collider;
    }

    private static BoxCollider AddBoxCollider(GameObject go, Vector3 size)
    {
        BoxCollider collider = go.AddComponent<BoxCollider>();
        collider.center = new Vector3(0f, size.y * 0.5f, 0f);
        collider.size = size;
        return collider;
    }

    private static void AddSnapPoints(GameObject go, Vector3 size)
    {
        float x = size.x * 0.5f;
        float z = size.z * 0.5f;
        int n = 0;
        foreach (float y in size.y > 0.3f ? new[] { 0f, size.y } : new[] { 0f })
        {
            foreach (Vector2 corner in new[] { new Vector2(-x, -z), new Vector2(x, -z), new Vector2(-x, z), new Vector2(x, z) })
            {
                if (z < 0.2f && corner.y > 0f)
                {
                    continue;  // a thin wall has its snap points on one face
                }
                GameObject snap = new GameObject("_snappoint" + (n == 0 ? "" : " (" + n + ")"));
                n++;
                snap.tag = "snappoint";
                snap.transform.SetParent(go.transform, false);
                snap.transform.localPosition = new Vector3(corner.x, y, z < 0.2f ? 0f : corner.y);
            }
        }
    }

    private static readonly Dictionary<string, Sprite> s_icons = new Dictionary<string, Sprite>();

    private static Sprite Icon(string name)
    {
        if (s_icons.TryGetValue(name, out Sprite sprite) && sprite != null)
        {
            return sprite;
        }
        Texture2D texture = new Texture2D(8, 8) { name = name };
        sprite = Sprite.Create(texture, new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f));
        sprite.name = name;
        s_icons[name] = sprite;
        return sprite;
    }

    /// <summary>An effect list of the named effect prefabs (names that do not exist are left out).</summary>
    private static EffectList Fx(params string[] names)
    {
        List<EffectList.EffectData> data = new List<EffectList.EffectData>();
        foreach (string name in names)
        {
            GameObject prefab = Get(name);
            if (prefab != null)
            {
                data.Add(new EffectList.EffectData { m_prefab = prefab, m_enabled = true, m_variant = -1 });
            }
        }
        return new EffectList { m_effectPrefabs = data.ToArray() };
    }

    private static ItemDrop Item(string name)
    {
        GameObject prefab = Get(name);
        return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
    }

    /// <summary>Requirements from "Wood:4,Stone:2".</summary>
    private static Piece.Requirement[] Cost(string spec)
    {
        List<Piece.Requirement> requirements = new List<Piece.Requirement>();
        if (!string.IsNullOrEmpty(spec))
        {
            foreach (string part in spec.Split(','))
            {
                string[] pair = part.Split(':');
                ItemDrop item = Item(pair[0].Trim());
                if (item == null)
                {
                    Debug.LogWarning("StandInContent: no item " + pair[0]);
                    continue;
                }
                int amount = pair.Length > 1 ? int.Parse(pair[1]) : 1;
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = amount, m_amountPerLevel = 1, m_recover = true });
            }
        }
        return requirements.ToArray();
    }

    // ---------------------------------------------------------------- effects

    private static void BuildEffects()
    {
        foreach (string name in EffectNames)
        {
            // In the game the effects are prefab assets outside any scene, which the plug-in also
            // finds through Resources. The engine stand-in's templates are scene objects, so the
            // effects are listed in ZNetScene.m_prefabs (without a ZNetView), where it looks first.
            GameObject effect = NewPrefab(name, "effect", net: false, listed: false);
            NetPrefabs.Add(effect);
            if (name.StartsWith("sfx_", StringComparison.Ordinal))
            {
                effect.AddComponent<ZSFX>();
                effect.AddComponent<AudioSource>();
            }
            else
            {
                effect.AddComponent<ParticleSystem>();
            }
        }
    }

    // ---------------------------------------------------------------- items

    private static GameObject MakeItem(string name, string token, Color color, bool tool = false)
    {
        GameObject go = NewPrefab(name, "item");
        ItemDrop itemDrop = go.AddComponent<ItemDrop>();
        itemDrop.m_itemData.m_shared.m_name = token;
        itemDrop.m_itemData.m_shared.m_description = token + "_description";
        itemDrop.m_itemData.m_shared.m_icons = new[] { Icon(name) };
        itemDrop.m_itemData.m_dropPrefab = go;
        Vector3 size = tool ? new Vector3(0.15f, 0.8f, 0.15f) : new Vector3(0.3f, 0.2f, 0.3f);
        GameObject holder = go;
        if (tool)
        {
            // A tool's visual sits under its "attach" child, the point the hand holds.
            holder = new GameObject("attach");
            holder.transform.SetParent(go.transform, false);
            holder.layer = go.layer;
        }
        AddModel(holder, "model", size, SharedMaterial(name, tool ? "Custom/Piece" : "Standard", color));
        AddBoxCollider(go, size);
        Items.Add(go);
        return go;
    }

    private static void BuildItems()
    {
        foreach (ItemRow row in ItemRows)
        {
            MakeItem(row.Name, row.Token, row.Color);
        }
    }

    // ---------------------------------------------------------------- pieces

    private static void BuildStations()
    {
        foreach (StationRow row in StationRows)
        {
            GameObject go = MakePiece(new PieceRow(row.Name, row.Token, Piece.PieceCategory.Crafting, WearNTear.MaterialType.Wood,
                row.Size, row.Cost, ""));
            go.AddComponent<CraftingStation>();
        }
    }

    private static void BuildPieces()
    {
        foreach (PieceRow row in PieceRows)
        {
            MakePiece(row);
        }
    }

    private static GameObject MakePiece(PieceRow row)
    {
        GameObject go = NewPrefab(row.Name, "piece");
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = row.Token;
        piece.m_description = row.Token + "_description";
        piece.m_icon = Icon(row.Name);
        piece.m_category = row.Category;
        piece.m_resources = Cost(row.Cost);
        piece.m_repairPiece = row.Kind == PieceKind.Repair;
        piece.m_removePiece = false;
        piece.m_comfort = row.Kind == PieceKind.Chair ? 1 : 0;
        piece.m_groundPiece = row.Kind == PieceKind.Rug;
        piece.m_allowAltGroundPlacement = row.Kind == PieceKind.Rug;
        piece.m_notOnTiltingSurface = row.Kind == PieceKind.Rug || row.Kind == PieceKind.Chest;
        piece.m_noInWater = row.Kind == PieceKind.Fire;
        piece.m_clipGround = row.Kind == PieceKind.Building && row.Category == Piece.PieceCategory.BuildingStonecutter;
        piece.m_craftingStation = row.Station.Length > 0 && Get(row.Station) != null ? Get(row.Station).GetComponent<CraftingStation>() : null;

        string placeSfx = MaterialSfx(row.Material);
        piece.m_placeEffect = row.Kind == PieceKind.Chest ? Fx(placeSfx, "vfx_Place_chest") : Fx(placeSfx, "vfx_Place_wood_wall");

        if (row.Kind == PieceKind.Repair)
        {
            return go;
        }

        WearNTear wear = go.AddComponent<WearNTear>();
        wear.m_materialType = row.Material;
        wear.m_health = row.Material == WearNTear.MaterialType.Stone ? 1500f : row.Material == WearNTear.MaterialType.Iron ? 2000f : 400f;
        wear.m_supports = row.Kind == PieceKind.Building;
        wear.m_noSupportWear = row.Kind != PieceKind.Building;
        wear.m_noRoofWear = row.Material != WearNTear.MaterialType.Wood || row.Kind != PieceKind.Building;
        wear.m_burnable = row.Material == WearNTear.MaterialType.Wood;
        wear.m_minToolTier = row.Material == WearNTear.MaterialType.Stone ? 1 : 0;
        wear.m_destroyedEffect = DestroyedFx(row);
        wear.m_hitEffect = HitFx(row.Material);

        Material material = SharedMaterial(row.MaterialName.Length > 0 ? row.MaterialName : MaterialName(row.Material), "Custom/Piece",
            MaterialColor(row.Material));
        GameObject model = AddModel(go, row.Kind == PieceKind.Building ? "New" : "model", row.Size, material);
        AddBoxCollider(go, row.Size);
        if (row.Snaps)
        {
            AddSnapPoints(go, row.Size);
        }

        switch (row.Kind)
        {
            case PieceKind.Chair:
            {
                // One seat sits on the root; a bench has a child per seat, side by side.
                for (int i = 0; i < row.Seats; i++)
                {
                    GameObject seat = go;
                    if (row.Seats > 1)
                    {
                        seat = new GameObject("sit" + (i + 1));
                        seat.transform.SetParent(go.transform, false);
                        seat.layer = go.layer;
                        seat.transform.localPosition = new Vector3((i - (row.Seats - 1) * 0.5f) * (row.Size.x / row.Seats), 0f, 0f);
                    }
                    GameObject attach = new GameObject("attachpoint");
                    attach.transform.SetParent(seat.transform, false);
                    attach.transform.localPosition = new Vector3(0f, row.Size.y * 0.5f, 0f);
                    Chair chair = seat.AddComponent<Chair>();
                    chair.m_name = row.Token;
                    chair.m_attachPoint = attach.transform;
                    chair.m_attachAnimation = row.Name.Contains("throne") ? "attach_throne" : row.Name.Contains("bench") ? "attach_bench" : "attach_chair";
                }
                break;
            }
            case PieceKind.Chest:
            {
                Container container = go.AddComponent<Container>();
                container.m_name = row.Token;
                container.m_width = row.Width;
                container.m_height = row.Height;
                container.m_bkg = Icon("chest_bkg");
                container.m_privacy = Container.PrivacySetting.Public;
                container.m_checkGuardStone = true;
                container.m_openEffects = Fx("sfx_chest_open");
                container.m_closeEffects = Fx("sfx_chest_close");
                GameObject open = new GameObject("open");
                open.transform.SetParent(go.transform, false);
                open.SetActive(false);
                GameObject closed = new GameObject("closed");
                closed.transform.SetParent(go.transform, false);
                container.m_open = open;
                container.m_closed = closed;
                break;
            }
            case PieceKind.Fire:
            {
                GameObject enabled = new GameObject("_enabled");
                enabled.transform.SetParent(go.transform, false);
                enabled.transform.localPosition = new Vector3(0f, row.Size.y, 0f);
                GameObject flames = new GameObject(row.Name.StartsWith("Candle", StringComparison.Ordinal) ? "flame" : "fire");
                flames.transform.SetParent(enabled.transform, false);
                flames.AddComponent<ParticleSystem>();
                flames.AddComponent<Light>();
                Fireplace fireplace = go.AddComponent<Fireplace>();
                fireplace.m_fuelItem = Item(row.Fuel);
                fireplace.m_startFuel = row.Fuel == "Wood" ? 0f : 2f;
                fireplace.m_maxFuel = row.Fuel == "Wood" ? 10f : 4f;
                fireplace.m_secPerFuel = row.Fuel == "Wood" ? 5000f : 20000f;
                fireplace.m_infiniteFuel = false;
                fireplace.m_canRefill = true;
                fireplace.m_enabledObject = enabled;
                if (row.Fuel == "Wood")
                {
                    GameObject smoke = new GameObject("SmokeSpawner");
                    smoke.transform.SetParent(enabled.transform, false);
                    smoke.AddComponent<SmokeSpawner>().m_interval = 0.5f;
                }
                break;
            }
            case PieceKind.Prop:
            {
                go.AddComponent<HoverText>();
                go.AddComponent<StaticPhysics>();
                // A world prop: what it leaves behind when broken.
                go.AddComponent<DropOnDestroyed>();
                break;
            }
        }
        model.SetActive(true);
        return go;
    }

    private static string MaterialSfx(WearNTear.MaterialType material)
    {
        switch (material)
        {
            case WearNTear.MaterialType.Stone:
            case WearNTear.MaterialType.Marble:
                return "sfx_build_hammer_stone";
            case WearNTear.MaterialType.Iron:
                return "sfx_build_hammer_metal";
            default:
                return "sfx_build_hammer_wood";
        }
    }

    private static EffectList DestroyedFx(PieceRow row)
    {
        switch (row.Material)
        {
            case WearNTear.MaterialType.Stone:
            case WearNTear.MaterialType.Marble:
                return row.Name == "stone_floor_2x2"
                    ? Fx("sfx_rock_destroyed", "vfx_stone_floor_2x2_destroyed")
                    : Fx("sfx_rock_destroyed", "vfx_RockDestroyed");
            case WearNTear.MaterialType.Iron:
                return Fx("sfx_metal_destroyed", "vfx_SawDust");
            default:
                return Fx("sfx_wood_destroyed", "vfx_SawDust");
        }
    }

    private static EffectList HitFx(WearNTear.MaterialType material)
    {
        switch (material)
        {
            case WearNTear.MaterialType.Stone:
            case WearNTear.MaterialType.Marble:
                return Fx("sfx_rock_hit", "vfx_RockHit");
            case WearNTear.MaterialType.Iron:
                return Fx("sfx_metal_blocked", "vfx_HitSparks");
            default:
                return Fx("sfx_wood_hit", "vfx_SawDust");
        }
    }

    private static string MaterialName(WearNTear.MaterialType material)
    {
        switch (material)
        {
            case WearNTear.MaterialType.Stone:
                return "stonefloor";
            case WearNTear.MaterialType.Marble:
                return "blackmarble";
            case WearNTear.MaterialType.Iron:
                return "ironwall";
            default:
                return "woodwall";
        }
    }

    private static Color MaterialColor(WearNTear.MaterialType material)
    {
        switch (material)
        {
            case WearNTear.MaterialType.Stone:
                return new Color(0.6f, 0.6f, 0.6f, 1f);
            case WearNTear.MaterialType.Marble:
                return new Color(0.15f, 0.15f, 0.17f, 1f);
            case WearNTear.MaterialType.Iron:
                return new Color(0.4f, 0.42f, 0.45f, 1f);
            default:
                return new Color(0.55f, 0.4f, 0.25f, 1f);
        }
    }

    // ---------------------------------------------------------------- nature

    /// <summary>A vegetation object: its model parts (named as in the game), two materials (bark
    /// and leaves) of the shader, and a solid collider on the main part.</summary>
    private static GameObject MakeVegetation(string name, Vector3 size, string shader, string layer = "static_solid", params string[] parts)
    {
        GameObject go = NewPrefab(name, layer);
        Material bark = SharedMaterial(name + "_bark", shader, new Color(0.35f, 0.25f, 0.15f, 1f));
        Material leaves = SharedMaterial(name + "_leaves", shader, new Color(0.2f, 0.5f, 0.2f, 1f));
        if (parts.Length == 0)
        {
            parts = new[] { "model" };
        }
        for (int i = 0; i < parts.Length; i++)
        {
            GameObject model = AddModel(go, parts[i], i == 0 ? size : size * 0.8f, bark);
            model.GetComponent<MeshRenderer>().sharedMaterials = new[] { bark, leaves };
            if (i > 0 && (parts[i] == "unhealthy" || parts[i] == "model_low"))
            {
                model.SetActive(false);
            }
        }
        return go;
    }

    private static void AddViewBlock(GameObject go, Vector3 size, bool sphere)
    {
        GameObject viewblock = new GameObject("viewblock");
        viewblock.transform.SetParent(go.transform, false);
        viewblock.layer = LayerMask.NameToLayer("viewblock");
        if (sphere)
        {
            SphereCollider collider = viewblock.AddComponent<SphereCollider>();
            collider.center = new Vector3(0f, size.y * 0.5f, 0f);
            collider.radius = size.x * 0.5f;
        }
        else
        {
            viewblock.AddComponent<MeshFilter>().sharedMesh = BoxMesh(go.name + "_viewblock", size, new Vector3(0f, size.y * 0.5f, 0f));
            AddMeshCollider(viewblock);
        }
    }

    private static CapsuleCollider AddCapsule(GameObject part, float radius, float height, int direction)
    {
        CapsuleCollider capsule = part.AddComponent<CapsuleCollider>();
        capsule.radius = radius;
        capsule.height = height;
        capsule.direction = direction;
        capsule.center = direction == 1 ? new Vector3(0f, height * 0.5f, 0f) : new Vector3(0f, radius, 0f);
        return capsule;
    }

    private static GameObject Part(GameObject go, string name)
    {
        Transform part = go.transform.Find(name);
        return part != null ? part.gameObject : null;
    }

    private static DropTable Drops(string item)
    {
        return new DropTable
        {
            m_drops = new List<DropTable.DropData>
            {
                new DropTable.DropData { m_item = Get(item) }
            }
        };
    }

    private static void BuildNature()
    {
        foreach (TreeRow row in TreeRows)
        {
            // The stump and the logs first, so the tree can point at them.
            GameObject stub = MakeVegetation(row.Stub, new Vector3(0.6f, 0.5f, 0.6f), "Custom/Vegetation", "static_solid", "stub");
            AddMeshCollider(Part(stub, "stub"));
            Destructible stubDestructible = stub.AddComponent<Destructible>();
            stubDestructible.m_destroyedEffect = Fx("sfx_wood_destroyed", "vfx_SawDust");
            // DropOnDestroyed is added with its default, empty drop table, so breaking this stump
            // drops nothing, unlike the game's stumps, which drop wood.
            stub.AddComponent<DropOnDestroyed>();

            GameObject halfLog = MakeVegetation(row.Log + "_half", new Vector3(0.5f, 4f, 0.5f), "Custom/Vegetation", "Default", "PineTree_log (1)");
            AddCapsule(Part(halfLog, "PineTree_log (1)"), 0.25f, 4f, 1);
            TreeLog half = halfLog.AddComponent<TreeLog>();
            half.m_destroyedEffect = Fx("sfx_wood_destroyed", "vfx_SawDust");
            half.m_hitEffect = Fx("sfx_wood_hit", "vfx_SawDust");
            half.m_dropWhenDestroyed = Drops(row.LogItem);

            GameObject fullLog = MakeVegetation(row.Log, new Vector3(0.6f, 8f, 0.6f), "Custom/Vegetation", "Default", "log");
            AddCapsule(Part(fullLog, "log"), 0.3f, 8f, 1);
            TreeLog log = fullLog.AddComponent<TreeLog>();
            log.m_subLogPrefab = halfLog;
            List<Transform> points = new List<Transform>();
            for (int i = 0; i < 2; i++)
            {
                GameObject point = new GameObject("point" + (i + 1));
                point.transform.SetParent(fullLog.transform, false);
                point.transform.localPosition = new Vector3(0f, i == 0 ? 2f : 6f, 0f);
                points.Add(point.transform);
            }
            log.m_subLogPoints = points.ToArray();
            log.m_destroyedEffect = Fx("sfx_tree_fall", "vfx_SawDust");
            log.m_hitEffect = Fx("sfx_wood_hit", "vfx_SawDust");
            log.m_dropWhenDestroyed = new DropTable();

            Vector3 treeSize = new Vector3(3f, row.Height, 3f);
            GameObject tree = MakeVegetation(row.Name, treeSize, "Custom/Vegetation", "static_solid", "Lod0", "Lod1", "Lod3");
            AddMeshCollider(Part(tree, "Lod0"));
            AddViewBlock(tree, treeSize, sphere: false);
            TreeBase treeBase = tree.AddComponent<TreeBase>();
            treeBase.m_stubPrefab = stub;
            treeBase.m_logPrefab = fullLog;
            treeBase.m_dropWhenDestroyed = new DropTable
            {
                m_drops = row.Seed.Length > 0
                    ? new List<DropTable.DropData> { new DropTable.DropData { m_item = Get(row.Seed) } }
                    : new List<DropTable.DropData>()
            };
        }

        foreach (BushRow row in BushRows)
        {
            GameObject bush = MakeVegetation(row.Name, row.Size, row.Shader, "static_solid", "model", "model_low");
            AddBoxCollider(bush, new Vector3(row.Size.x * 0.5f, row.Size.y, row.Size.z * 0.5f));
            AddViewBlock(bush, row.Size, sphere: true);
            Destructible destructible = bush.AddComponent<Destructible>();
            destructible.m_destroyedEffect = Fx("sfx_bush_hit", "vfx_bush_destroyed");
            if (row.Drop.Length > 0)
            {
                bush.AddComponent<DropOnDestroyed>();
            }
        }

        foreach (SaplingRow row in SaplingRows)
        {
            GameObject sapling = MakeVegetation(row.Name, new Vector3(0.4f, 0.8f, 0.4f), "Custom/Vegetation", "piece_nonsolid", "healthy", "unhealthy");
            AddBoxCollider(sapling, new Vector3(0.3f, 0.8f, 0.3f));
            Piece piece = sapling.AddComponent<Piece>();
            piece.m_name = row.Token;
            piece.m_description = row.Token + "_description";
            piece.m_icon = Icon(row.Name);
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_groundOnly = true;
            piece.m_groundPiece = false;
            piece.m_cultivatedGroundOnly = row.Cultivated;
            piece.m_resources = Cost(row.Seed + ":1");
            piece.m_placeEffect = Fx("sfx_build_cultivator", "vfx_Place_sapling");
            Plant plant = sapling.AddComponent<Plant>();
            plant.m_grownPrefabs = Array.ConvertAll(row.Grown, name => Get(name));
            plant.m_minScale = 0.9f;
            plant.m_maxScale = 1.5f;
            plant.m_needCultivatedGround = row.Cultivated;
            plant.m_destroyIfCantGrow = true;
            plant.m_biome = row.Biome;
            Destructible destructible = sapling.AddComponent<Destructible>();
            destructible.m_destroyedEffect = Fx("sfx_bush_hit", "vfx_bush_destroyed");
        }

        foreach (string rock in RockNames)
        {
            GameObject go = MakeVegetation(rock, new Vector3(2f, 1.5f, 2f), "Custom/Piece", "static_solid", "model");
            go.GetComponentInChildren<MeshRenderer>(true).sharedMaterials = new[] { SharedMaterial("rock_mountain", "Custom/Piece", new Color(0.5f, 0.5f, 0.52f, 1f)) };
            AddMeshCollider(Part(go, "model"));
            Destructible destructible = go.AddComponent<Destructible>();
            destructible.m_destroyedEffect = Fx("sfx_rock_destroyed", "vfx_RockDestroyed");
            // As with the stumps, the rock's DropOnDestroyed keeps an empty drop table, unlike the
            // game's rocks, which drop stone.
            go.AddComponent<DropOnDestroyed>();
        }
    }

    // ---------------------------------------------------------------- tools

    private static PieceTable MakePieceTable(string name, IEnumerable<string> pieces, Piece.PieceCategory[] categories, string[] labels)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(PrefabRoot.transform, false);
        s_byName[name] = go;
        PieceTable table = go.AddComponent<PieceTable>();
        foreach (string pieceName in pieces)
        {
            GameObject piece = Get(pieceName);
            if (piece != null && piece.GetComponent<Piece>() != null)
            {
                table.m_pieces.Add(piece);
            }
        }
        table.m_categories = new List<Piece.PieceCategory>(categories);
        table.m_categoryLabels = new List<string>(labels);
        return table;
    }

    private static void BuildTools()
    {
        // The tools' own pieces: repair, and the cultivator's ground piece.
        MakePiece(new PieceRow("piece_repair", "$piece_repair", Piece.PieceCategory.All, WearNTear.MaterialType.Wood, Vector3.one, "", "", PieceKind.Repair));
        GameObject cultivate = NewPrefab("cultivate_v2", "piece_nonsolid");
        Piece cultivatePiece = cultivate.AddComponent<Piece>();
        cultivatePiece.m_name = "$piece_cultivate";
        cultivatePiece.m_icon = Icon("cultivate_v2");
        cultivatePiece.m_category = Piece.PieceCategory.Misc;
        cultivatePiece.m_groundPiece = true;
        cultivatePiece.m_placeEffect = Fx("sfx_build_cultivator", "vfx_Place_cultivate");

        List<string> hammerPieces = new List<string> { "piece_repair" };
        foreach (StationRow row in StationRows)
        {
            hammerPieces.Add(row.Name);
        }
        foreach (PieceRow row in PieceRows)
        {
            if (row.InHammer)
            {
                hammerPieces.Add(row.Name);
            }
        }
        PieceTable hammerTable = MakePieceTable("_HammerPieceTable", hammerPieces,
            new[] { Piece.PieceCategory.Misc, Piece.PieceCategory.Crafting, Piece.PieceCategory.BuildingWorkbench, Piece.PieceCategory.BuildingStonecutter, Piece.PieceCategory.Furniture },
            new[] { "$hud_misc", "$hud_crafting", "$hud_building", "$hud_heavybuilding", "$hud_furniture" });

        List<string> cultivatorPieces = new List<string> { "cultivate_v2" };
        foreach (SaplingRow row in SaplingRows)
        {
            cultivatorPieces.Add(row.Name);
        }
        PieceTable cultivatorTable = MakePieceTable("_CultivatorPieceTable", cultivatorPieces,
            new[] { Piece.PieceCategory.Misc }, new[] { "$hud_misc" });

        GameObject hammer = MakeItem("Hammer", "$item_hammer", new Color(0.5f, 0.4f, 0.3f, 1f), tool: true);
        ItemDrop.ItemData.SharedData hammerShared = hammer.GetComponent<ItemDrop>().m_itemData.m_shared;
        hammerShared.m_buildPieces = hammerTable;
        MakeTool(hammerShared);

        GameObject cultivator = MakeItem("Cultivator", "$item_cultivator", new Color(0.6f, 0.45f, 0.2f, 1f), tool: true);
        ItemDrop.ItemData.SharedData cultivatorShared = cultivator.GetComponent<ItemDrop>().m_itemData.m_shared;
        cultivatorShared.m_buildPieces = cultivatorTable;
        MakeTool(cultivatorShared);
    }

    private static void MakeTool(ItemDrop.ItemData.SharedData shared)
    {
        shared.m_maxQuality = 3;
        shared.m_useDurability = true;
        shared.m_destroyBroken = false;
        shared.m_canBeReparied = true;
        shared.m_maxDurability = 100f;
        shared.m_durabilityPerLevel = 50f;
        shared.m_useDurabilityDrain = false;
        shared.m_durabilityDrain = 1f;
        shared.m_placementDurabilitySkill = 0;
        shared.m_placementDurabilityMax = 1f;
    }

    private static void BuildRecipes()
    {
        foreach (RecipeRow row in RecipeRows)
        {
            ItemDrop item = Item(row.Item);
            if (item == null)
            {
                continue;
            }
            Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
            recipe.name = "Recipe_" + row.Item;
            recipe.m_item = item;
            recipe.m_amount = row.Amount;
            recipe.m_enabled = true;
            recipe.m_resources = Cost(row.Cost);
            GameObject station = Get(row.Station);
            recipe.m_craftingStation = station != null ? station.GetComponent<CraftingStation>() : null;
            recipe.m_repairStation = recipe.m_craftingStation;
            recipe.m_minStationLevel = 1;
            Recipes.Add(recipe);
        }
    }

    // ---------------------------------------------------------------- locations

    private static void BuildLocations()
    {
        foreach (LocationRow row in LocationRows)
        {
            LocationRow captured = row;
            Locations.Add(new ZoneSystem.ZoneLocation
            {
                m_enable = true,
                m_name = row.Name,
                m_prefabName = row.Name,
                m_prefab = new SoftReference<GameObject>("Assets/World/Locations/" + row.Name + ".prefab", () => LoadLocation(captured))
            });
        }
    }

    /// <summary>The location's prefab, made when its soft reference loads (it lives in a bundle in the game).</summary>
    private static GameObject LoadLocation(LocationRow row)
    {
        GameObject existing = Get(row.Name);
        if (existing != null)
        {
            return existing;
        }
        GameObject root = new GameObject(row.Name);
        root.transform.SetParent(PrefabRoot.transform, false);
        root.AddComponent<ZNetView>();
        s_byName[row.Name] = root;
        Material material = SharedMaterial(row.Name + "_props", "Custom/Piece", new Color(0.5f, 0.35f, 0.25f, 1f));
        GameObject interior = new GameObject("Interior");
        interior.transform.SetParent(root.transform, false);
        foreach (LocationChild child in row.Children)
        {
            GameObject part = new GameObject(child.Name);
            part.transform.SetParent(interior.transform, false);
            part.transform.localPosition = child.Position;
            int pieceLayer = LayerMask.NameToLayer("piece");
            part.layer = pieceLayer;
            GameObject model = AddModel(part, "default", child.Size, material);
            model.layer = pieceLayer;
            AddBoxCollider(part, child.Size);
            if (child.Seat)
            {
                GameObject attach = new GameObject("attach");
                attach.transform.SetParent(part.transform, false);
                attach.transform.localPosition = new Vector3(0f, child.Size.y * 0.5f, 0f);
                Chair chair = part.AddComponent<Chair>();
                chair.m_name = "$piece_hildir_divan";
                chair.m_attachPoint = attach.transform;
                chair.m_attachAnimation = "attach_divan";
            }
        }
        return root;
    }

    // ---------------------------------------------------------------- player

    private static void BuildPlayer()
    {
        // The player template holds only an eye point, VisEquipment and Player. The game's Player
        // prefab also has a rigidbody, colliders and an animated body.
        GameObject go = NewPrefab("Player", "character");
        GameObject eye = new GameObject("EyePos");
        eye.transform.SetParent(go.transform, false);
        eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        go.AddComponent<VisEquipment>();
        Player player = go.AddComponent<Player>();
        player.m_eye = eye.transform;
        player.m_lookDir = new Vector3(0f, -0.5f, 1f).normalized;
        PlayerPrefab = go;
    }
}
