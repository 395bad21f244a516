// Stand-in of the game (assembly_valheim): the lists of the vanilla content that StandInContent
// (Content.cs) builds: effect names, items, crafting stations, build pieces, trees, bushes,
// saplings, rocks, recipes and locations, each with the values the plug-in reads from it.
using UnityEngine;

public static partial class StandInContent
{
    public enum PieceKind
    {
        Building,
        Decor,
        Chair,
        Chest,
        Rug,
        Fire,
        Prop,
        Repair
    }

    public sealed class PieceRow
    {
        public readonly string Name;
        public readonly string Token;
        public readonly Piece.PieceCategory Category;
        public readonly WearNTear.MaterialType Material;
        public readonly Vector3 Size;
        public readonly string Cost;
        public readonly string Station;
        public readonly PieceKind Kind;
        public bool InHammer = true;
        public int Width = 5;
        public int Height = 2;
        public string Fuel = "Wood";
        public int Seats = 1;
        /// <summary>The material's name, when it is not the material type's usual one.</summary>
        public string MaterialName = "";
        /// <summary>Snap points at the box's corners (building pieces have them).</summary>
        public bool Snaps;

        public PieceRow(string name, string token, Piece.PieceCategory category, WearNTear.MaterialType material, Vector3 size,
            string cost, string station, PieceKind kind = PieceKind.Building)
        {
            Name = name;
            Token = token;
            Category = category;
            Material = material;
            Size = size;
            Cost = cost;
            Station = station;
            Kind = kind;
            Snaps = kind == PieceKind.Building;
        }
    }

    public struct ItemRow
    {
        public string Name;
        public string Token;
        public Color Color;

        public ItemRow(string name, float r = 0.6f, float g = 0.6f, float b = 0.6f)
        {
            Name = name;
            Token = "$item_" + name.ToLowerInvariant();
            Color = new Color(r, g, b, 1f);
        }
    }

    public struct StationRow
    {
        public string Name;
        public string Token;
        public Vector3 Size;
        public string Cost;

        public StationRow(string name, string token, Vector3 size, string cost)
        {
            Name = name;
            Token = token;
            Size = size;
            Cost = cost;
        }
    }

    public struct TreeRow
    {
        public string Name;
        public float Height;
        public string Stub;
        public string Log;
        public string LogItem;
        public string Seed;

        public TreeRow(string name, float height, string stub, string log, string logItem, string seed)
        {
            Name = name;
            Height = height;
            Stub = stub;
            Log = log;
            LogItem = logItem;
            Seed = seed;
        }
    }

    public struct BushRow
    {
        public string Name;
        public Vector3 Size;
        public string Shader;
        public string Drop;

        public BushRow(string name, Vector3 size, string shader, string drop = "")
        {
            Name = name;
            Size = size;
            Shader = shader;
            Drop = drop;
        }
    }

    public struct SaplingRow
    {
        public string Name;
        public string Token;
        public string Seed;
        public string[] Grown;
        public bool Cultivated;
        public Heightmap.Biome Biome;

        public SaplingRow(string name, string token, string seed, string[] grown, Heightmap.Biome biome, bool cultivated = false)
        {
            Name = name;
            Token = token;
            Seed = seed;
            Grown = grown;
            Cultivated = cultivated;
            Biome = biome;
        }
    }

    public struct RecipeRow
    {
        public string Item;
        public int Amount;
        public string Cost;
        public string Station;

        public RecipeRow(string item, int amount, string cost, string station)
        {
            Item = item;
            Amount = amount;
            Cost = cost;
            Station = station;
        }
    }

    public struct LocationChild
    {
        public string Name;
        public Vector3 Position;
        public Vector3 Size;
        public bool Seat;

        public LocationChild(string name, Vector3 position, Vector3 size, bool seat)
        {
            Name = name;
            Position = position;
            Size = size;
            Seat = seat;
        }
    }

    public struct LocationRow
    {
        public string Name;
        public LocationChild[] Children;

        public LocationRow(string name, params LocationChild[] children)
        {
            Name = name;
            Children = children;
        }
    }

    public static readonly string[] EffectNames =
    {
        "sfx_build_hammer_wood", "sfx_build_hammer_stone", "sfx_build_hammer_metal", "sfx_build_hammer_crystal",
        "sfx_build_hammer_default", "sfx_build_cultivator",
        "sfx_wood_destroyed", "sfx_rock_destroyed", "sfx_metal_destroyed", "sfx_metal_blocked", "sfx_metal_blocked_overlay",
        "sfx_wood_hit", "sfx_rock_hit", "sfx_tree_hit", "sfx_tree_fall", "sfx_bush_hit", "sfx_chest_open", "sfx_chest_close",
        "vfx_Place_wood_wall", "vfx_Place_chest", "vfx_Place_sapling", "vfx_Place_cultivate", "vfx_SawDust",
        "vfx_stone_floor_2x2_destroyed", "vfx_RockDestroyed", "vfx_RockHit", "vfx_HitSparks", "vfx_bush_destroyed", "vfx_bush_hit"
    };

    public static readonly ItemRow[] ItemRows =
    {
        new ItemRow("Wood", 0.55f, 0.4f, 0.25f),
        new ItemRow("Stone"),
        new ItemRow("Resin", 0.8f, 0.55f, 0.1f),
        new ItemRow("FineWood", 0.7f, 0.55f, 0.35f),
        new ItemRow("Coal", 0.1f, 0.1f, 0.1f),
        new ItemRow("DeerHide", 0.6f, 0.45f, 0.3f),
        new ItemRow("BoneFragments", 0.9f, 0.9f, 0.85f),
        new ItemRow("Copper", 0.8f, 0.5f, 0.3f),
        new ItemRow("CopperOre", 0.7f, 0.45f, 0.3f),
        new ItemRow("CopperScrap", 0.7f, 0.45f, 0.3f),
        new ItemRow("Tin", 0.8f, 0.8f, 0.8f),
        new ItemRow("TinOre", 0.7f, 0.7f, 0.7f),
        new ItemRow("Bronze", 0.75f, 0.55f, 0.25f),
        new ItemRow("BronzeNails", 0.75f, 0.55f, 0.25f),
        new ItemRow("Iron", 0.45f, 0.45f, 0.5f),
        new ItemRow("IronOre", 0.45f, 0.4f, 0.4f),
        new ItemRow("IronNails", 0.45f, 0.45f, 0.5f),
        new ItemRow("ScrapIron", 0.45f, 0.4f, 0.4f),
        new ItemRow("Silver", 0.85f, 0.85f, 0.9f),
        new ItemRow("SilverOre", 0.7f, 0.7f, 0.75f),
        new ItemRow("BlackMetal", 0.2f, 0.2f, 0.25f),
        new ItemRow("BlackMetalScrap", 0.2f, 0.2f, 0.25f),
        new ItemRow("Crystal", 0.7f, 0.8f, 1f),
        new ItemRow("BlackMarble", 0.15f, 0.15f, 0.17f),
        new ItemRow("MechanicalSpring", 0.5f, 0.5f, 0.55f),
        new ItemRow("Flametal", 0.9f, 0.4f, 0.1f),
        new ItemRow("FlametalOre", 0.8f, 0.35f, 0.1f),
        new ItemRow("FlametalNew", 0.9f, 0.4f, 0.1f),
        new ItemRow("Grausten", 0.35f, 0.33f, 0.33f),
        new ItemRow("LeatherScraps", 0.5f, 0.35f, 0.2f),
        new ItemRow("RoundLog", 0.5f, 0.35f, 0.2f),
        new ItemRow("Flax", 0.6f, 0.6f, 0.3f),
        new ItemRow("LinenThread", 0.9f, 0.9f, 0.8f),
        new ItemRow("JuteRed", 0.7f, 0.15f, 0.15f),
        new ItemRow("BarleyFlour", 0.9f, 0.85f, 0.7f),
        new ItemRow("Raspberry", 0.8f, 0.1f, 0.2f),
        new ItemRow("Blueberries", 0.2f, 0.2f, 0.7f),
        new ItemRow("Feathers", 0.9f, 0.9f, 0.9f),
        new ItemRow("FreezeGland", 0.6f, 0.8f, 0.9f),
        new ItemRow("BeechSeeds", 0.5f, 0.35f, 0.2f),
        new ItemRow("BirchSeeds", 0.6f, 0.5f, 0.3f),
        new ItemRow("Acorn", 0.5f, 0.35f, 0.15f),
        new ItemRow("PineCone", 0.45f, 0.3f, 0.15f),
        new ItemRow("FirCone", 0.45f, 0.3f, 0.15f),
    };

    public static readonly StationRow[] StationRows =
    {
        new StationRow("piece_workbench", "$piece_workbench", new Vector3(2f, 1f, 1f), "Wood:10"),
        new StationRow("forge", "$piece_forge", new Vector3(2f, 1.5f, 1.5f), "Stone:4,Wood:4,Copper:6"),
        new StationRow("piece_stonecutter", "$piece_stonecutter", new Vector3(1.5f, 1f, 1f), "Wood:10,Iron:2,Stone:4"),
    };

    private static PieceRow Wood(string name, Vector3 size, string cost, PieceKind kind = PieceKind.Building,
        Piece.PieceCategory category = Piece.PieceCategory.BuildingWorkbench)
    {
        return new PieceRow(name, "$piece_" + name.ToLowerInvariant(), category, WearNTear.MaterialType.Wood, size, cost, "piece_workbench", kind);
    }

    private static PieceRow StonePiece(string name, Vector3 size, string cost,
        WearNTear.MaterialType material = WearNTear.MaterialType.Stone, string station = "piece_stonecutter",
        Piece.PieceCategory category = Piece.PieceCategory.BuildingStonecutter)
    {
        return new PieceRow(name, "$piece_" + name.ToLowerInvariant(), category, material, size, cost, station);
    }

    /// <summary>
    /// The reinforced chest row gives a 6 by 3 grid and the black metal chest row 6 by 4, unlike
    /// the game, where those chests hold 6 by 4 and 8 by 4.
    /// </summary>
    public static readonly PieceRow[] PieceRows =
    {
        // The workbench's building pieces.
        Wood("wood_floor", new Vector3(2f, 0.2f, 2f), "Wood:2"),
        Wood("wood_wall", new Vector3(2f, 2f, 0.2f), "Wood:2"),
        Wood("wood_wall_half", new Vector3(2f, 1f, 0.2f), "Wood:1"),
        Wood("wood_wall_quarter", new Vector3(1f, 1f, 0.2f), "Wood:1"),
        Wood("woodwall", new Vector3(2f, 2f, 0.4f), "Wood:4"),
        Wood("wood_beam", new Vector3(2f, 0.25f, 0.25f), "Wood:2"),
        Wood("wood_pole", new Vector3(0.25f, 1f, 0.25f), "Wood:1"),
        Wood("wood_pole2", new Vector3(0.25f, 2f, 0.25f), "Wood:2"),
        Wood("wood_pole_log_4", new Vector3(0.45f, 4f, 0.45f), "Wood:4"),
        new PieceRow("wood_dragon1", "$piece_wood_dragon1", Piece.PieceCategory.BuildingWorkbench, WearNTear.MaterialType.Wood,
            new Vector3(0.4f, 1f, 1.2f), "Wood:4", "piece_workbench", PieceKind.Decor) { Snaps = true },
        new PieceRow("iron_wall_2x2", "$piece_iron_wall", Piece.PieceCategory.BuildingWorkbench, WearNTear.MaterialType.Iron,
            new Vector3(2f, 2f, 0.2f), "Iron:4", "forge"),
        StonePiece("crystal_wall_1x1", new Vector3(1f, 1f, 0.2f), "Crystal:2", WearNTear.MaterialType.Stone, "piece_workbench",
            Piece.PieceCategory.BuildingWorkbench),

        // The stonecutter's pieces.
        StonePiece("stone_wall_1x1", new Vector3(1f, 1f, 1f), "Stone:3"),
        StonePiece("stone_wall_2x1", new Vector3(2f, 1f, 1f), "Stone:6"),
        StonePiece("stone_wall_4x2", new Vector3(4f, 2f, 1f), "Stone:12"),
        StonePiece("stone_floor_2x2", new Vector3(2f, 1f, 2f), "Stone:6"),
        StonePiece("stone_floor", new Vector3(4f, 1f, 4f), "Stone:12"),
        StonePiece("stone_pillar", new Vector3(1f, 2f, 1f), "Stone:5"),
        StonePiece("blackmarble_out_2", new Vector3(2f, 2f, 0.5f), "BlackMarble:6", WearNTear.MaterialType.Marble),

        // Furniture.
        Wood("piece_chair02", new Vector3(0.6f, 1f, 0.6f), "FineWood:4", PieceKind.Chair, Piece.PieceCategory.Furniture),
        new PieceRow("piece_bench01", "$piece_bench01", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Wood,
            new Vector3(2f, 0.6f, 0.6f), "Wood:8", "piece_workbench", PieceKind.Chair) { Seats = 3 },
        Wood("piece_throne02", new Vector3(1f, 1.8f, 1f), "FineWood:20", PieceKind.Chair, Piece.PieceCategory.Furniture),
        Wood("piece_table", new Vector3(1.5f, 0.9f, 1f), "Wood:8", PieceKind.Decor, Piece.PieceCategory.Furniture),
        Wood("rug_deer", new Vector3(2f, 0.05f, 3f), "DeerHide:4", PieceKind.Rug, Piece.PieceCategory.Furniture),
        new PieceRow("piece_chest_wood", "$piece_chestwood", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Wood,
            new Vector3(1.2f, 0.8f, 0.7f), "Wood:10", "piece_workbench", PieceKind.Chest) { Width = 5, Height = 2 },
        new PieceRow("piece_chest", "$piece_chest", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Wood,
            new Vector3(1.4f, 0.9f, 0.8f), "FineWood:10,Iron:2", "forge", PieceKind.Chest) { Width = 6, Height = 3 },
        new PieceRow("piece_chest_blackmetal", "$piece_chestblackmetal", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Iron,
            new Vector3(1.6f, 1f, 0.9f), "BlackMetal:6,FineWood:10", "forge", PieceKind.Chest) { Width = 6, Height = 4 },

        // Fires and lights.
        new PieceRow("fire_pit", "$piece_firepit", Piece.PieceCategory.Misc, WearNTear.MaterialType.Stone,
            new Vector3(1.5f, 0.3f, 1.5f), "Stone:5,Wood:2", "", PieceKind.Fire) { Fuel = "Wood" },
        new PieceRow("hearth", "$piece_hearth", Piece.PieceCategory.Misc, WearNTear.MaterialType.Stone,
            new Vector3(3f, 0.5f, 2f), "Stone:15", "piece_stonecutter", PieceKind.Fire) { Fuel = "Wood" },
        new PieceRow("piece_groundtorch", "$piece_groundtorch", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Wood,
            new Vector3(0.3f, 1.6f, 0.3f), "Wood:2,Resin:2", "piece_workbench", PieceKind.Fire) { Fuel = "Resin" },
        new PieceRow("piece_walltorch", "$piece_walltorch", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Iron,
            new Vector3(0.3f, 0.6f, 0.4f), "Iron:2,Resin:2", "forge", PieceKind.Fire) { Fuel = "Resin" },
        new PieceRow("piece_brazierceiling01", "$piece_brazierceiling01", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Iron,
            new Vector3(0.8f, 1f, 0.8f), "Bronze:5", "forge", PieceKind.Fire) { Fuel = "Coal" },

        new PieceRow("Candle_resin", "$piece_candle_resin", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Wood,
            new Vector3(0.1f, 0.3f, 0.1f), "Resin:2", "piece_workbench", PieceKind.Fire) { Fuel = "Resin" },
        new PieceRow("CastleKit_brazier", "$piece_castlekit_brazier", Piece.PieceCategory.Furniture, WearNTear.MaterialType.Iron,
            new Vector3(0.8f, 1.2f, 0.8f), "Bronze:4,Coal:2", "forge", PieceKind.Fire) { Fuel = "Coal", MaterialName = "Brazier_Mat" },

        // Decorations.
        Wood("horizontal_web", new Vector3(2f, 0.05f, 2f), "Wood:1", PieceKind.Decor, Piece.PieceCategory.Misc),
        Wood("vertical_web", new Vector3(2f, 2f, 0.05f), "Wood:1", PieceKind.Decor, Piece.PieceCategory.Misc),
        Wood("tunnel_web", new Vector3(2f, 2f, 2f), "Wood:1", PieceKind.Decor, Piece.PieceCategory.Misc),
        Wood("bone_stack", new Vector3(0.8f, 0.5f, 0.8f), "BoneFragments:10", PieceKind.Decor, Piece.PieceCategory.Misc),
        Wood("piece_asksvinskeleton", new Vector3(1.5f, 1f, 3f), "BoneFragments:20", PieceKind.Decor, Piece.PieceCategory.Misc),
        StonePiece("piece_pot3", new Vector3(0.6f, 0.8f, 0.6f), "Stone:4", WearNTear.MaterialType.Stone, "piece_workbench",
            Piece.PieceCategory.Furniture),

        // World props that are no hammer pieces.
        new PieceRow("ashland_pot3_red", "$piece_ashland_pot3", Piece.PieceCategory.Misc, WearNTear.MaterialType.Stone,
            new Vector3(0.6f, 0.8f, 0.6f), "Stone:2", "", PieceKind.Decor) { InHammer = false },
        new PieceRow("dvergrprops_crate", "$piece_dvergrprops_crate", Piece.PieceCategory.Misc, WearNTear.MaterialType.Wood,
            new Vector3(1f, 1f, 1f), "Wood:4", "", PieceKind.Prop) { InHammer = false },
    };

    public static readonly TreeRow[] TreeRows =
    {
        new TreeRow("Beech1", 12f, "Beech_Stub", "beech_log", "Wood", "BeechSeeds"),
        new TreeRow("Birch1", 12f, "Birch_Stub", "Birch_log", "Wood", "BirchSeeds"),
        new TreeRow("Oak1", 14f, "Oak_Stub", "Oak_log", "FineWood", "Acorn"),
        new TreeRow("Pinetree_01", 16f, "Pinetree_01_Stub", "PineTree_log", "Wood", "PineCone"),
        new TreeRow("FirTree", 14f, "FirTree_Stub", "FirTree_log", "Wood", "FirCone"),
    };

    public static readonly BushRow[] BushRows =
    {
        new BushRow("Beech_small1", new Vector3(1.5f, 4f, 1.5f), "Custom/Vegetation", "Wood"),
        new BushRow("FirTree_small", new Vector3(1.5f, 4f, 1.5f), "Custom/Vegetation", "Wood"),
        new BushRow("Bush01", new Vector3(1.5f, 1.2f, 1.5f), "Custom/Vegetation"),
        new BushRow("Bush01_heath", new Vector3(1.5f, 1.2f, 1.5f), "Custom/Vegetation"),
        new BushRow("shrub_2", new Vector3(1f, 0.8f, 1f), "Custom/Grass"),
        new BushRow("RaspberryBush", new Vector3(1.2f, 1f, 1.2f), "Custom/Vegetation"),
        new BushRow("BlueberryBush", new Vector3(1.2f, 0.8f, 1.2f), "Custom/Vegetation"),
    };

    public static readonly SaplingRow[] SaplingRows =
    {
        new SaplingRow("Beech_Sapling", "$prop_beech_sapling", "BeechSeeds", new[] { "Beech1" }, Heightmap.Biome.Meadows),
        new SaplingRow("Birch_Sapling", "$prop_birch_sapling", "BirchSeeds", new[] { "Birch1" }, Heightmap.Biome.Meadows | Heightmap.Biome.Plains),
        new SaplingRow("Oak_Sapling", "$prop_oak_sapling", "Acorn", new[] { "Oak1" }, Heightmap.Biome.Meadows),
        new SaplingRow("PineTree_Sapling", "$prop_pine_sapling", "PineCone", new[] { "Pinetree_01" }, Heightmap.Biome.BlackForest),
        new SaplingRow("FirTree_Sapling", "$prop_fir_sapling", "FirCone", new[] { "FirTree" },
            Heightmap.Biome.BlackForest | Heightmap.Biome.Mountain),
    };

    public static readonly string[] RockNames = { "rock1_mountain" };

    public static readonly RecipeRow[] RecipeRows =
    {
        new RecipeRow("Hammer", 1, "Wood:3,Stone:2", ""),
        new RecipeRow("Cultivator", 1, "Copper:5,Wood:5", "forge"),
        new RecipeRow("BronzeNails", 10, "Bronze:1", "forge"),
        new RecipeRow("IronNails", 10, "Iron:1", "forge"),
    };

    public static readonly LocationRow[] LocationRows =
    {
        new LocationRow("Hildir_camp",
            new LocationChild("hildir_divan", new Vector3(-2f, 0f, 0f), new Vector3(2f, 0.8f, 0.9f), true),
            new LocationChild("hildir_divan1", new Vector3(2f, 0f, 0f), new Vector3(2f, 0.8f, 0.9f), true),
            new LocationChild("hildir_table", new Vector3(0f, 0f, 2f), new Vector3(1.6f, 0.8f, 1f), false)),
    };
}
