using System;
using HarmonyLib;
using BepInEx;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using Object = UnityEngine.Object;
#pragma warning disable IDE1006

namespace DalbeVel
{
    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// BepInEx identifies the plugin by this GUID, and Awake reuses it as the Harmony id.
        /// Changing it changes both.
        /// </summary>
        public const string PluginGuid = "dalbevel";
        public const string PluginName = "MeltaNex";
        public const string PluginVersion = "0.1.823";

        /// <summary>
        /// Computed once, during type initialization, from the literal name. It matches any
        /// StableHashCode taken of the same string.
        /// </summary>
        private static readonly int MoltenHammerAliasHash = StableHashCode("MoltenHammer");

        private const string OccultPillarRoundAPrefabName = "Mivorio_Stone_Pillar_Round_1";
        private const string OccultPillarRoundBPrefabName = "Mivorio_Stone_Pillar_Round_2";
        private const string OccultPillarSquareAPrefabName = "Mivorio_Stone_Pillar_Square_1";
        private const string OccultPillarSquareBPrefabName = "Mivorio_Stone_Pillar_Square_2";

        /// <summary>
        /// These categories are cast from raw numbers. Their names hold only while the game's
        /// PieceCategory enum keeps the same values.
        /// </summary>
        private const Piece.PieceCategory VegetationsCategory = (Piece.PieceCategory)2;
        private const Piece.PieceCategory HeavyBuildsCategory = (Piece.PieceCategory)3;
        private const Piece.PieceCategory BuildingCategory = (Piece.PieceCategory)5;

        /// <summary>
        /// Static field initializers run in the order they are written, so a Create method may read
        /// only the sets declared above it. A factory that reads a field declared further down sees
        /// it still null.
        /// </summary>
        private static readonly HashSet<string> ExcludedPrefabNames = CreateExcludedPrefabNames();
        private static readonly HashSet<string> FurniturePrefabNames = CreateFurniturePrefabNames();
        private static readonly HashSet<string> HeavyBuildPrefabNames = CreateHeavyBuildPrefabNames();
        private static readonly HashSet<string> RecuperacionPrefabNames = CreateRecuperacionPrefabNames();
        private static readonly Dictionary<string, string> RequestedPieceIconFileNames = CreateRequestedPieceIconFileNames();
        private static readonly HashSet<string> MivorioCatNature = CreateMivorioCatNature();
        private static readonly HashSet<string> MivorioCatLighting = CreateMivorioCatLighting();
        private static readonly HashSet<string> MivorioCatBuilding = CreateMivorioCatBuilding();
        private static readonly HashSet<string> MivorioCatFurniture = CreateMivorioCatFurniture();
        private static readonly HashSet<string> MivorioCatDungeon = CreateMivorioCatDungeon();

        private static readonly HashSet<string> VegetationPrefabNames = CreateVegetationPrefabNames();
        private static readonly HashSet<string> JungleFoliageNoColliderPrefabNames = CreateJungleFoliageNoColliderPrefabNames();
        private static readonly HashSet<string> JungleFoliageCenterStemPrefabNames = CreateJungleFoliageCenterStemPrefabNames();
        /// <summary>
        /// Base scale for every pot. Big pots multiply it by BigPotExtraScale, so changing it also
        /// changes big pots and both push distances.
        /// </summary>
        private const float PotRuntimeScale = 0.6f;
        private const float BigPotExtraScale = 0.9f;
        /// <summary>
        /// Applied only to big pots, on top of a distance that already includes their smaller
        /// scale.
        /// </summary>
        private const float BigPotPushFactor = 0.5f;
        private static readonly HashSet<string> PotPrefabNames = CreatePotPrefabNames();
        private static readonly string[] RugPrefabNames = new[]
        {
            "Mivorio_Fur_1",
            "Mivorio_Fur_2",
            "Mivorio_Fur_3",
            "Mivorio_Fur_4",
            "Mivorio_Fur_5",
            "Mivorio_Fur_6"
        };

        /// <summary>
        /// Declared after RugPrefabNames, so that array is already assigned if the factory reads
        /// it.
        /// </summary>
        private static readonly HashSet<string> RugPrefabNameSet = CreateRugPrefabNameSet();
        private static readonly Dictionary<string, string> RugDisplayNames = CreateRugDisplayNames();
        private static readonly HashSet<string> NonBuildableMivorioPrefabNames = CreateNonBuildableMivorioPrefabNames();
        private static readonly HashSet<string> ExactMeshColliderPrefabNames = CreateExactMeshColliderPrefabNames();
        private static readonly HashSet<string> RopeMeshColliderPrefabNames = CreateRopeMeshColliderPrefabNames();
        private static readonly Dictionary<string, Vector3> Rope26VisualOffsetByPrefab = CreateRope26VisualOffsetByPrefab();
        private static readonly Dictionary<string, float> Rope26SnapInsetByPrefab = CreateRope26SnapInsetByPrefab();
        private static readonly Dictionary<string, float> Rope26YRotationByPrefab = CreateRope26YRotationByPrefab();
        private static readonly HashSet<string> JungleFoliageTrunkOnlyPrefabNames = CreateJungleFoliageTrunkOnlyPrefabNames();
        private static readonly HashSet<string> JungleFoliageGroundFixPrefabNames = CreateJungleFoliageGroundFixPrefabNames();
        private static readonly Dictionary<string, float> JungleFoliagePlayerPushDistanceByPrefab = CreateJungleFoliagePlayerPushDistanceByPrefab();
        private static readonly string[] RequestedNaturalSupportPrefabNames;
        private static readonly Dictionary<string, string> VanillaEffectSourceByPrefab;
        private static readonly Dictionary<string, string> DestroyedVisualSourceByPrefab;
        private static readonly Dictionary<string, string> RequestedRequirementsByPrefab;
        private static readonly Dictionary<string, RequestedEffectProfile> RequestedEffectProfilesByPrefab = CreateRequestedEffectProfiles();
        private static readonly HashSet<string> AdditionalMetalBlockedDestroySoundPrefabs;
        private static readonly HashSet<string> RandomDestroySfxPrefabNames;
        private static readonly HashSet<string> RandomOrDestroySfxNames;
        private static readonly Dictionary<string, PieceTuningOverride> PieceTuningOverrides;
        private static readonly HashSet<string> MetalConstructionMaterials;
        private static readonly HashSet<string> StoneConstructionMaterials;
        /// <summary>
        /// Null until Awake assigns them.
        /// </summary>
        private FixedSetting<bool> _enabled;
        private FixedSetting<bool> _logChanges;
        private FixedSetting<float> _hangingRopeWallOffsetX;
        private FixedSetting<float> _hangingRopeWallOffsetY;
        private FixedSetting<float> _hangingRopeWallOffsetZ;
        private WearNTear _stoneFloorTemplateWearNTear;
        private bool _loggedMissingStoneFloorWarning;
        private FixedSetting<string> _defaultPieceTable;
        private FixedSetting<bool> _moveHammerEntriesToDefaultTable;
        private FixedSetting<bool> _addHammerMoltenRecipe;
        private FixedSetting<string> _hammerMoltenRecipeRequirements;
        private FixedSetting<bool> _configureTreeDrops;
        private FixedSetting<string> _willowTreeDrops;
        private FixedSetting<string> _swampTreeDrops;
        private FixedSetting<bool> _fixSwampTreeSounds;
        private FixedSetting<bool> _addTreeSaplingsToCultivator;
        private FixedSetting<float> _swampGrownTreeScale;
        private FixedSetting<float> _treeSaplingGrowTime;
        private FixedSetting<float> _treeSaplingGrowTimeMax;
        private FixedSetting<bool> _fixSkeletonMaterials;
        private FixedSetting<string> _skeletonStainColor;
        private FixedSetting<float> _skeletonStainSaturation;
        private FixedSetting<float> _skeletonScale;
        private FixedSetting<bool> _brightenSelectedStatues;
        private FixedSetting<float> _selectedStatueBrightness;
        private FixedSetting<bool> _matchFaceToOdin;
        private FixedSetting<bool> _replaceHeavyBuildDestroyedEffects;
        private FixedSetting<string> _heavyBuildDestroyedVfx;
        private FixedSetting<string> _heavyBuildDestroyedSfx;
        private FixedSetting<string> _heavyBuildBuildSfx;
        private FixedSetting<bool> _copyVanillaPieceEffects;
        private static bool _debugModeStateInitialized;
        private static bool _lastDebugModeState;
        private AssetBundle _bundle;
        private AssetBundle _wheatSackBundle;
        private AssetBundle _shortCrateBundle;
        private AssetBundle _brokenCoffinBundle;
        private AssetBundle _feastingTableBundle;
        private AssetBundle _victorianSofaBundle;
        private AssetBundle _rockThroneBundle;
        private AssetBundle _decorSetTwoBundle;
        private AssetBundle _recuperacionBundle;
        private GameObject _decorTemplateWood;
        private GameObject _decorTemplateStone;
        private GameObject _decorTemplateIron;
        private AssetBundle _furnitureSetThreeBundle;
        private AssetBundle _furnitureSetFourBundle;
        private AssetBundle _vanillaWebsBundle;
        private AssetBundle _occultPillarsBundle;
        private AssetBundle _medievalPropsBundle;
        private AssetBundle _medievalPropsClutterBundle;
        private AssetBundle _boxWithRopeBundle;
        private AssetBundle _ropeSetBundle;
        private AssetBundle _ropes26Bundle;
        private AssetBundle _fishingPropsBundle;
        private AssetBundle _woodBuildsBundle;
        private AssetBundle _palmTreesBundle;
        private AssetBundle _jungleFoliageBundle;
        private AssetBundle _newTreesBundle;
        private AssetBundle _potsBundle;
        private AssetBundle _rugsBundle;
        private AssetBundle _nomoBundle;
        private AssetBundle _newProps0189Bundle;
        private AssetBundle _newProps0191Bundle;
        private AssetBundle _hildirFurnitureBundle;
        private AssetBundle _furnitureSetFiveBundle;
        private AssetBundle _graveyardTombsBundle;
        private AssetBundle _newProps0104Bundle;
        private AssetBundle _dungeonModularBundle;
        private AssetBundle _chainedSkeletonsBundle;
        private AssetBundle _woodenDresserBundle;
        private AssetBundle _models0166Bundle;
        private AssetBundle _medievalSignsBundle;
        private AssetBundle _newPieces0201Bundle;
        private Harmony _harmony;
        private GameObject _hammerMoltenAlias;
        private GameObject _hammerMoltenRepairPiece;
        private GameObject _runtimePrefabContainer;
        private object _heldHildirCampSoftReference;
        private Sprite _vanillaWebIcon;
        private Sprite _wheatSackIcon;
        private Sprite _shortCrateIcon;
        private Sprite _brokenCoffinIcon;
        private Sprite _feastingTableIcon;
        private Sprite _victorianSofaIcon;
        private Sprite _rockThroneIcon;
        private Sprite _stoneAltarIcon;
        private Sprite _decorBenchIcon;
        private Sprite _nouveauTableIcon;
        private Sprite _nouveauChairIcon;
        private Sprite _stalagmiteIcon;
        private bool _isQuitting;
        /// <summary>
        /// Unity calls this on the plugin's component before the application quits, so _isQuitting
        /// marks shutdown.
        /// </summary>
        private void OnApplicationQuit() { _isQuitting = true; }

        private static readonly string[] VentanasPrefabNames = new[]
        {
            "Mivorio_Ventana_Alta",
            "Mivorio_Ventana_Alta_R",
            "Mivorio_Ventana_Baja_2x1",
            "Mivorio_Ventana_Baja_L",
            "Mivorio_Ventana_Baja_Log",
            "Mivorio_Ventana_Baja_R",
            "Mivorio_Ventana_Horizontal",
            "Mivorio_Ventana_Horizontal_2x1",
            "Mivorio_Ventana_Horizontal_4x2",
            "Mivorio_Ventana_Horizontal_Big",
            "Mivorio_Ventana_Horizontal_Defense",
            "Mivorio_Ventana_Split_Right",
            "Mivorio_Ventana_Split_Top",
            "Mivorio_Ventana_Split_Top_R",
            "Mivorio_Ventana_Vertical_1x2",
            "Mivorio_Ventana_Vertical_Defense",
            "Mivorio_Wood_Vertical_1x2",
            "Mivorio_Wood_Vertical_1x2_2Half",
            "Mivorio_Wood_Vertical_1x2_2R",
            "Mivorio_Wood_Vertical_1x2_Half_1",
            "Mivorio_Wood_Vertical_1x2_Half_2R",
            "Mivorio_Wood_Horizontal_1x2_L",
            "Mivorio_Wood_Horizontal_1x2_R",
            "Mivorio_Window_Glass_Vertical",
            "Mivorio_Window_Glass_Horizontal_1x1",
            "Mivorio_GlassWindow_Ornate_V1",
            "Mivorio_GlassWindow_Ornate_V2",
            "Mivorio_Window_Glass_5x4_Left",
            "Mivorio_Window_Glass_5x4_Right",
            "Mivorio_Window_Quad_4x2_Left",
            "Mivorio_Window_Quad_4x2_Right",
            "Mivorio_Window_Double_4x2_Left",
            "Mivorio_Window_Double_4x2_Right",
            "Mivorio_Door_1x1_Climb",
            "Mivorio_Vertical_WoodDoor_1x2",
            "Mivorio_Vertical_WoodDoor_1x2_Half",
            "Mivorio_Vertical_WoodDoor_1x2_Full",
            "Mivorio_Vertical_WoodDoor_1x2_2Half"
        };
        /// <summary>
        /// Built from VentanasPrefabNames, which is declared above and so already set. Lookups
        /// ignore case.
        /// </summary>
        private static readonly HashSet<string> VentanasPrefabNameSet = new HashSet<string>(
            VentanasPrefabNames,
            StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys must stay unique even when case is ignored, because a duplicate in this initializer
        /// throws during type initialization and the plugin then fails to load. The keys match
        /// VentanasPrefabNames one for one.
        /// </summary>
        private static readonly Dictionary<string, string> VentanasDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mivorio_Ventana_Alta",              "Ventana Alta" },
            { "Mivorio_Ventana_Alta_R",            "Ventana Alta R" },
            { "Mivorio_Ventana_Baja_2x1",          "Ventana Baja 2x1" },
            { "Mivorio_Ventana_Baja_L",            "Ventana Baja L" },
            { "Mivorio_Ventana_Baja_Log",          "Ventana Baja Log" },
            { "Mivorio_Ventana_Baja_R",            "Ventana Baja R" },
            { "Mivorio_Ventana_Horizontal",        "Ventana Horizontal" },
            { "Mivorio_Ventana_Horizontal_2x1",    "Ventana Horizontal 2x1" },
            { "Mivorio_Ventana_Horizontal_4x2",    "Ventana Horizontal 4x2" },
            { "Mivorio_Ventana_Horizontal_Big",    "Ventana Horizontal Big" },
            { "Mivorio_Ventana_Horizontal_Defense","Ventana Horizontal Defensa" },
            { "Mivorio_Ventana_Split_Right",       "Ventana Split Derecha" },
            { "Mivorio_Ventana_Split_Top",         "Ventana Split Arriba" },
            { "Mivorio_Ventana_Split_Top_R",       "Ventana Split Arriba R" },
            { "Mivorio_Ventana_Vertical_1x2",      "Ventana Vertical 1x2" },
            { "Mivorio_Ventana_Vertical_Defense",  "Ventana Vertical Defensa" },
            { "Mivorio_Wood_Vertical_1x2",         "Marco Madera Vertical" },
            { "Mivorio_Wood_Vertical_1x2_2Half",   "Marco Madera Vertical 1x2 2Half" },
            { "Mivorio_Wood_Vertical_1x2_2R",      "Marco Madera Vertical 2R" },
            { "Mivorio_Wood_Vertical_1x2_Half_1",  "Marco Madera Vertical 1x2 Half 1" },
            { "Mivorio_Wood_Vertical_1x2_Half_2R", "Marco Madera Vertical 1x2 Half 2R" },
            { "Mivorio_Wood_Horizontal_1x2_L",     "Marco Madera Horizontal L" },
            { "Mivorio_Wood_Horizontal_1x2_R",     "Marco Madera Horizontal R" },
            { "Mivorio_Window_Glass_Vertical",     "Window Glass Vertical" },
            { "Mivorio_Window_Glass_Horizontal_1x1","Window Glass Horizontal 1x1" },
            { "Mivorio_GlassWindow_Ornate_V1",     "Ornate Window V1" },
            { "Mivorio_GlassWindow_Ornate_V2",     "Ornate Window V2" },
            { "Mivorio_Window_Glass_5x4_Left",     "Window Glass 5x4 Left" },
            { "Mivorio_Window_Glass_5x4_Right",    "Window Glass 5x4 Right" },
            { "Mivorio_Window_Quad_4x2_Left",      "Window Quad 4x2 Left" },
            { "Mivorio_Window_Quad_4x2_Right",     "Window Quad 4x2 Right" },
            { "Mivorio_Window_Double_4x2_Left",    "Window Double 4x2 Left" },
            { "Mivorio_Window_Double_4x2_Right",   "Window Double 4x2 Right" },
            { "Mivorio_Door_1x1_Climb",            "Door 1x1 Climb" },
            { "Mivorio_Vertical_WoodDoor_1x2",     "Vertical Wood Door 1x2" },
            { "Mivorio_Vertical_WoodDoor_1x2_Half","Vertical Wood Door Half" },
            { "Mivorio_Vertical_WoodDoor_1x2_Full","Vertical Wood Door Full" },
            { "Mivorio_Vertical_WoodDoor_1x2_2Half","Vertical Wood Door 2Half" }
        };
        private AssetBundle _ventanasBundle;
        /// <summary>
        /// Two endpoints per rope, each with x = 0 and one shared z, so every rope runs straight
        /// along y. Worked: "Mivorio_Rope_26_v1" spans 0.855766 − (−0.833836) ≈ 1.69 units. In the
        /// two Short entries the first point is the higher one, the reverse of the other two. A
        /// duplicate key here, even one differing only in case, throws during type initialization.
        /// </summary>
        private static readonly Dictionary<string, (Vector3, Vector3)> Rope26FixedEndpoints = new Dictionary<string, (Vector3, Vector3)>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mivorio_Rope_26_v1", (new Vector3(0f, -0.833836f, -1.4518f), new Vector3(0f, 0.855766f, -1.4518f)) },
            { "Mivorio_Rope_26_v2", (new Vector3(0f, -1.14255f, -1.17527f), new Vector3(0f, 1.13097f, -1.17527f)) },
            { "Mivorio_Rope_Short_26_v1", (new Vector3(0f, 0.431541f, -0.598622f), new Vector3(0f, -1.63881f, -0.598622f)) },
            { "Mivorio_Rope_Short_26_v2", (new Vector3(0f, 0.76026f, -0.135356f), new Vector3(0f, -1.60403f, -0.135356f)) },
        };

        /// <summary>
        /// Static, so its entries last for the life of the process unless they are removed.
        /// </summary>
        private static readonly Dictionary<int, Vector3> _ventanasGlassTargetScale = new Dictionary<int, Vector3>();
        /// <summary>
        /// A HashSet ignores a repeated name instead of throwing, and lookups here ignore case.
        /// </summary>
        private static readonly HashSet<string> NoAutoFragmentPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "Mivorio_Tethered_Chain"
        };


        /// <summary>
        /// Looks up display names by prefab name, ignoring case. A duplicate key, even one that
        /// differs only in case, throws during type initialization.
        /// </summary>
        private static readonly Dictionary<string, string> ForcedPieceDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "Mivorio_MoltenHammer", "Molten Hammer" },
            { "Mivorio_Cage_1", "Wardens Cage" },
            { "Mivorio_Cage_2", "Toler's Cage" },
            { "Mivorio_Tethered_Chain", "Tethered Chain" },
            { "Mivorio_Tethered_Rope_1", "Tethered Rope 1" },
            { "Mivorio_Tethered_Rope_2", "Tethered Rope 2" },
            { "Mivorio_Ragged_Sail", "Ragged Sail" },
            { "Mivorio_Blue_Ragged_Sail", "Blue Sail" },
            { "Mivorio_Painting_MarblePorticoWithPillars", "Colosseum Painting" },
            { "Mivorio_Painting_Meadows", "Painting: Meadows" },
            { "Mivorio_Painting_BlackForest", "Painting: Black Forest" },
            { "Mivorio_Painting_Swamp", "Painting: Swamp" },
            { "Mivorio_Painting_Mountain", "Painting: Mountain" },
            { "Mivorio_Painting_Plains", "Painting: Plains" },
            { "Mivorio_Painting_Mistland", "Painting: Mistlands" },
            { "Mivorio_Painting_Ashland", "Painting: Ashlands" },
            { "Mivorio_Painting_Ocean", "Painting: Deep North" },
            { "Mivorio_Furniture_NomoSofa_1", "Nomo Corner Sofa 1" },
            { "Mivorio_Furniture_NomoSofa_2", "Nomo Corner Sofa 2" },
            { "Mivorio_Furniture_NomoComplement_1", "Nomo Complement 1" },
            { "Mivorio_Furniture_NomoComplement_2", "Nomo Complement 2" },
            { "Mivorio_Feline_PuddingTeacup", "Pudding & Sweets Teacup" },
            { "Mivorio_Feline_StrawTeacup", "Straw Blooms Teacup" },
            { "Mivorio_Feline_JellyTeacup", "Wiggly Jelly Teacup" },
            { "Mivorio_Bird_GuardianGreen", "Green Bird Figurine" },
            { "Mivorio_Bird_GuardianRed", "Red Bird Figurine" },
            { "Mivorio_BookShelf_7x3", "Book Shelf 7x3" },
            { "Mivorio_BookShelf_7x3_Horizontal", "Book Shelf 7x3 Horizontal" },
            { "Mivorio_Cabinet_Ornate_Drawers", "Ornate Cabinet" },
            { "Mivorio_Cabinet_Fancy_Drawers", "Fancy Drawers Cabinet" },
            { "Mivorio_Cabinet_Antique", "Antique Cabinet" },
            { "Mivorio_Cabinet_Round_WideFeet", "Round Cabinet Wide Feet" },
            { "Mivorio_Nest_Fabric_Round", "Fabric Round Nest" },
            { "Mivorio_Nest_Leather_Round", "Leather Round Nest" },
            { "Mivorio_Nest_BigPillow_Round", "Big Pillow Round Nest" },
            { "Mivorio_Sofa_Medieval_3Seat", "Medieval Sofa 3-Seat" },
            { "Mivorio_Sofa_Medieval_2Seat", "Medieval Sofa 2-Seat" },
            { "Mivorio_Sofa_Medieval_2Seat_Wide", "Medieval Sofa 2-Seat Wide" },
            { "Mivorio_Chair_Gothic_Wide", "Wide Gothic Chair" },
            { "Mivorio_Chair_Gothic_Tall", "Tall Gothic Chair" },
            { "Mivorio_Medieval_Wheel", "Medieval Wheel" },
            { "Mivorio_Armchair_Dvergr_1", "Dvergr Armchair 1" },
            { "Mivorio_Armchair_Dvergr_2", "Dvergr Armchair 2" },
            { "Mivorio_Stool_DvergrCrate", "Dvergr Crate Stool" },
            { "Mivorio_Tandoori_Oven_1", "Tandoori Oven 1" },
            { "Mivorio_Tandoori_Oven_2", "Tandoori Oven 2" },
            { "Mivorio_Medieval_CookingPeel", "Medieval Cooking Peel" },
            { "Mivorio_Naninovel_Vase", "Naninovel Vase" },
            { "Mivorio_Moustaches_Fairy_1", "Moustaches Fairy 1" },
            { "Mivorio_Moustaches_Fairy_2", "Moustaches Fairy 2" },
            { "Mivorio_Cages_ChainedToler_Short", "Chained Tolers Short" },
            { "Mivorio_Cages_ChainedToler_Tall", "Chained Tolers Tall" },
            { "Mivorio_Cages_ChainedToler_RectanglePlatform", "Tolers Rectangle Platform" },
            { "Mivorio_Cages_ChainedToler_SquarePlatform", "Tolers Square Platform" },
            { "Mivorio_OwlStatue_Blue", "Metallic Owl Statue" },
            { "Mivorio_OwlStatue_Bronze", "Bronze Owl Statue" },
            { "Mivorio_BreweryBarrel", "Brewery Barrel" },
            { "Mivorio_Wooden_Stool", "Wooden Stool" },
            { "Mivorio_Wooden_Ornate_BookCase", "Ornate Bookshelf" },
            { "Mivorio_Wooden_Dresser", "Wooden Dresser" },
            { "Mivorio_Wooden_Shelf", "Wooden Shelf" },
            { "Mivorio_Wardrobe_1", "Wardrobe 1" },
            { "Mivorio_Wardrobe_2", "Wardrobe 2" },
            { "Mivorio_WallClock", "Wall Clock" },
            { "Mivorio_DragonHead", "Dragon Head" },
            { "Mivorio_Timber_Knee", "Timber Knee" },
            { "Mivorio_WoodenCross", "Wooden Cross" },
            { "Mivorio_WoodenBoxes", "Wooden Boxes" },
            { "Mivorio_WoodenBucket_1", "Wooden Bucket 1" },
            { "Mivorio_WoodenBucket_2", "Wooden Bucket 2" },
            { "Mivorio_IJushima", "IJushima" },
            { "Mivorio_DecorativeBeam_1", "Decorative Beam 1" },
            { "Mivorio_DecorativeBeam_2", "Decorative Beam 2" },
            { "Mivorio_Banner_Saloon_1", "Saloon Banner 1" },
            { "Mivorio_Banner_Saloon_2", "Saloon Banner 2" },
            { "Mivorio_Vase", "Vase" },
            { "Mivorio_HanginPlant", "Hanging Plant" },
            { "Mivorio_BlackMarbleStand", "Black Marble Stand" },
            { "Mivorio_TurkeyStand", "Turkey Stand" },
            { "Mivorio_Iron_Bell", "Iron Bell" },
            { "Mivorio_Alcohol_BoxSet", "Alcohol Crate Set" },
            { "Mivorio_Fishing_Tramp", "Fishing Trap" },
            { "Mivorio_Six_Temple", "Temple Blueprint" },
            { "Mivorio_Medieval_RndBillboard", "Medieval Round Billboard" },
            { "Mivorio_DvergrCrate", "Dvergr Crate" },
            { "Mivorio_Table_Center", "Central Table" },
            { "Mivorio_Tablet_Wooden", "Wooden Tablet" },
            { "Mivorio_Wooden_WorkBench", "Wooden Work Bench" },
            { "Mivorio_TallWealthySign", "Tall Wealthy Sign," },
            { "Mivorio_BigPelican", "Big Pelican" },
            { "Mivorio_Clock", "Clock" },
            { "Mivorio_Naked_Woman", "Naked Woman" },
            { "Mivorio_Naked_Man", "Naked Man" },
            { "Mivorio_Horseshoe_1", "Horseshoe" },
            { "Mivorio_Trophy_Fish", "Trophy: Fish" },
            { "Mivorio_Trophy_Bronze", "Trophy: Bronze" },
            { "Mivorio_Trophy_Bronze_Fish", "Trophy: Bronze Fish" },
            { "Mivorio_Trophy_Iron", "Trophy: Iron" },
            { "Mivorio_Trophy_Iron_Fish", "Trophy: Iron Fish" },
            { "Mivorio_Trophy_Amethyst", "Trophy: Amethyst" },
            { "Mivorio_BakersOven", "Baker's Oven" },
            { "Mivorio_LaundryBasket", "Laundry Basket" },
            { "Mivorio_LoggingBlock", "Logging Block" },
            { "Mivorio_Racks_Dual", "Dual Racks" },
            { "Mivorio_Racks_Single", "Single Rack" },
            { "Mivorio_FryingPan", "Frying Pan" },
            { "Mivorio_Chandelier_Bronze", "Bronze Chandelier" },
            { "Mivorio_Chandelier_Iron", "Iron Chandelier" },
            { "Mivorio_Cage_Small", "Cage: Small" },
            { "Mivorio_Cage_Medium", "Cage: Medium" },
            { "Mivorio_Cage_Big", "Cage: Big" },
            { "Mivorio_HayBale_Detailed", "Hay Bale" },
            { "Mivorio_HayBale_Simple", "Hay Bale Simple" },
            { "Mivorio_MaritimeNet_Round", "Fishing Net Round" },
            { "Mivorio_MaritimeNet_Square", "Fishing Net Square" },
            { "Mivorio_FishingNet_Round", "Farmer Fishing Net Round" },
            { "Mivorio_FishingNet_Square", "Farmer Fishing Net Square" },
            { "Mivorio_Hanging_FishingNet", "Hanging Fishing Net" },
            { "Mivorio_TreasureChest_1", "Treasure Chest" },
            { "Mivorio_Alcohol_Barril", "Alcohol Barrel" },
            { "Mivorio_TreasureChest_2", "Treasure Chest 2" },
            { "Mivorio_TreasureChest_3", "Treasure Chest 3" },
            { "Mivorio_TreasureChest_4", "Treasure Chest 4" },
            { "Mivorio_Emblem_1", "Emblem 1" },
            { "Mivorio_Emblem_2", "Emblem 2" },
            { "Mivorio_Emblem_3", "Emblem 3" },
            { "Mivorio_Emblem_4", "Emblem 4" },
            { "Mivorio_Emblem_5", "Emblem 5" },
            { "Mivorio_Emblem_6", "Emblem 6" },
            { "Mivorio_Emblem_7", "Emblem 7" },
            { "Mivorio_Emblem_8", "Emblem 8" },
            { "Mivorio_Emblem_9", "Emblem 9" },
            { "Mivorio_Emblem_10", "Emblem 10" },
            { "Mivorio_Emblem_11", "Emblem 11" },
            { "Mivorio_Emblem_12", "Emblem 12" },
            { "Mivorio_Emblem_13", "Emblem 13" },
            { "Mivorio_Emblem_14", "Emblem 14" },
            { "Mivorio_Emblem_15", "Emblem 15" },
            { "Mivorio_Emblem_16", "Emblem 16" },
            { "Mivorio_Emblem_Fish", "Emblem: Fish" },
        };
        private GameObject _mivorioMoltenHammer;
        private Sprite _mivorioMoltenHammerIcon;
        /// <summary>
        /// A plain array, so the order is kept exactly as written. Unlike the sets above, nothing
        /// here ignores case or drops repeats.
        /// </summary>
        private static readonly string[] _customOrderMisc =
        {
            "Mivorio_MoltenHammer",
            "Mivorio_Painting_Meadows",
            "Mivorio_Painting_BlackForest",
            "Mivorio_Painting_Swamp",
            "Mivorio_Painting_Mountain",
            "Mivorio_Painting_Plains",
            "Mivorio_Painting_Mistland",
            "Mivorio_Painting_Ashland",
            "Mivorio_Painting_Ocean"
        };

        private static readonly string[] _customOrderBuilding = { "Mivorio_Coffin_1", "Mivorio_Coffin_2", "Mivorio_Coffin_Broken", "Mivorio_Tethered_Chain", "Mivorio_Tethered_Rope_1", "Mivorio_Tethered_Rope_2", "Mivorio_Ragged_Sail", "Mivorio_Blue_Ragged_Sail", "Mivorio_MaritimeNet_Round", "Mivorio_MaritimeNet_Square", "Mivorio_FishingNet_Round", "Mivorio_FishingNet_Square", "Mivorio_Hanging_FishingNet", "Mivorio_Furniture_NomoSofa_1", "Mivorio_Furniture_NomoSofa_2", "Mivorio_Furniture_NomoComplement_1", "Mivorio_Furniture_NomoComplement_2" };
        private static readonly string[] _customOrderHeavy = { "Mivorio_Cage_1", "Mivorio_Cage_2", "Mivorio_Cage_Small", "Mivorio_Cage_Medium", "Mivorio_Cage_Big", "Mivorio_TreasureChest_1", "Mivorio_TreasureChest_2", "Mivorio_TreasureChest_3", "Mivorio_TreasureChest_4" };
        private static readonly string[] _customOrderFurniture = {
                "Mivorio_Feline_PuddingTeacup", "Mivorio_Feline_StrawTeacup", "Mivorio_Feline_JellyTeacup", "Mivorio_Bird_GuardianGreen", "Mivorio_Bird_GuardianRed", "Mivorio_BookShelf_7x3", "Mivorio_BookShelf_7x3_Horizontal",
                "Mivorio_Cabinet_Ornate_Drawers", "Mivorio_Cabinet_Fancy_Drawers", "Mivorio_Cabinet_Antique", "Mivorio_Cabinet_Round_WideFeet", "Mivorio_Nest_Fabric_Round", "Mivorio_Nest_Leather_Round", "Mivorio_Nest_BigPillow_Round",
                "Mivorio_Sofa_Medieval_3Seat", "Mivorio_Sofa_Medieval_2Seat", "Mivorio_Sofa_Medieval_2Seat_Wide", "Mivorio_Chair_Gothic_Wide", "Mivorio_Chair_Gothic_Tall", "Mivorio_Medieval_Wheel", "Mivorio_Armchair_Dvergr_1",
                "Mivorio_Armchair_Dvergr_2", "Mivorio_Stool_DvergrCrate", "Mivorio_Tandoori_Oven_1", "Mivorio_Tandoori_Oven_2", "Mivorio_Medieval_CookingPeel", "Mivorio_Naninovel_Vase", "Mivorio_Moustaches_Fairy_1", "Mivorio_Moustaches_Fairy_2",
                "Mivorio_Cages_ChainedToler_Short", "Mivorio_Cages_ChainedToler_Tall", "Mivorio_Cages_ChainedToler_RectanglePlatform", "Mivorio_Cages_ChainedToler_SquarePlatform", "Mivorio_OwlStatue_Blue", "Mivorio_OwlStatue_Bronze",
                "Mivorio_BreweryBarrel", "Mivorio_Wooden_Stool", "Mivorio_Wooden_Ornate_BookCase", "Mivorio_Wooden_Dresser", "Mivorio_Wooden_Shelf", "Mivorio_Wardrobe_1", "Mivorio_Wardrobe_2", "Mivorio_WallClock",
                "Mivorio_DragonHead", "Mivorio_Timber_Knee", "Mivorio_WoodenCross", "Mivorio_WoodenBoxes", "Mivorio_WoodenBucket_1", "Mivorio_WoodenBucket_2", "Mivorio_IJushima", "Mivorio_DecorativeBeam_1",
                "Mivorio_DecorativeBeam_2", "Mivorio_Banner_Saloon_1", "Mivorio_Banner_Saloon_2", "Mivorio_Vase", "Mivorio_HanginPlant", "Mivorio_BlackMarbleStand", "Mivorio_TurkeyStand", "Mivorio_Iron_Bell", "Mivorio_Alcohol_BoxSet",
                "Mivorio_Fishing_Tramp", "Mivorio_Six_Temple", "Mivorio_Medieval_RndBillboard", "Mivorio_DvergrCrate", "Mivorio_Table_Center", "Mivorio_Tablet_Wooden", "Mivorio_Wooden_WorkBench", "Mivorio_TallWealthySign", "Mivorio_BigPelican",
                "Mivorio_Clock", "Mivorio_Naked_Woman", "Mivorio_Naked_Man", "Mivorio_Horseshoe_1", "Mivorio_Trophy_Fish", "Mivorio_Trophy_Bronze", "Mivorio_Trophy_Bronze_Fish", "Mivorio_Trophy_Iron",
                "Mivorio_Trophy_Iron_Fish", "Mivorio_Trophy_Amethyst", "Mivorio_BakersOven", "Mivorio_LaundryBasket", "Mivorio_LoggingBlock", "Mivorio_Racks_Dual", "Mivorio_Racks_Single",
                "Mivorio_FryingPan", "Mivorio_Hanging_Float", "Mivorio_Chandelier_Bronze", "Mivorio_Chandelier_Iron", "Mivorio_TreasureChest_1", "Mivorio_Alcohol_Barril",
                "Mivorio_TreasureChest_2", "Mivorio_TreasureChest_3", "Mivorio_TreasureChest_4", "Mivorio_Emblem_1", "Mivorio_Emblem_2", "Mivorio_Emblem_3", "Mivorio_Emblem_4",
                "Mivorio_Emblem_5", "Mivorio_Emblem_6", "Mivorio_Emblem_7", "Mivorio_Emblem_8", "Mivorio_Emblem_9", "Mivorio_Emblem_10", "Mivorio_Emblem_11", "Mivorio_Emblem_12",
                "Mivorio_Emblem_13", "Mivorio_Emblem_14", "Mivorio_Emblem_15", "Mivorio_Emblem_16", "Mivorio_Emblem_Fish"
            };
        private static readonly string[] _customOrderNature = {
                "Mivorio_Bush_Circle_Thick_1", "Mivorio_Bush_Circle_Thick_2", "Mivorio_Bush_Circle_Thick_3", "Mivorio_Bush_Circle_Thick_4", "Mivorio_Vertical_WoodDoor_1x2", "Mivorio_Wood_Vertical_1x2", "Mivorio_Wood_Vertical_1x2_2Half", "Mivorio_Wood_Vertical_1x2_2R", "Mivorio_Wood_Vertical_1x2_Half_1", "Mivorio_Wood_Vertical_1x2_Half_2R", "Mivorio_Wood_Horizontal_1x2_L", "Mivorio_Wood_Horizontal_1x2_R", "Mivorio_Window_Glass_Vertical", "Mivorio_Window_Glass_5x4_Left", "Mivorio_Window_Glass_5x4_Right", "Mivorio_GlassWindow_Ornate_V1", "Mivorio_GlassWindow_Ornate_V2", "Mivorio_Window_Quad_4x2_Left", "Mivorio_Window_Quad_4x2_Right", "Mivorio_Window_Double_4x2_Left", "Mivorio_Window_Double_4x2_Right", "Mivorio_Ventana_Alta", "Mivorio_Ventana_Alta_Left", "Mivorio_Ventana_Alta_Right", "Mivorio_Ventana_Baja_2x1", "Mivorio_Ventana_Baja_2x1_Left", "Mivorio_Ventana_Baja_2x1_Right", "Mivorio_Ventana_Baja_L", "Mivorio_Ventana_Baja_Log", "Mivorio_Ventana_Baja_R", "Mivorio_Ventana_Horizontal", "Mivorio_Ventana_Horizontal_2x1", "Mivorio_Ventana_Horizontal_4x2", "Mivorio_Ventana_Horizontal_Big", "Mivorio_Ventana_Horizontal_Defense", "Mivorio_Ventana_Left", "Mivorio_Ventana_Left_Split", "Mivorio_Ventana_Right", "Mivorio_Ventana_Right_Split", "Mivorio_Ventana_Split_Right", "Mivorio_Ventana_Split_Top", "Mivorio_Ventana_Split_Top_R", "Mivorio_Ventana_Vertical_1x2", "Mivorio_Ventana_Vertical_Defense", "Mivorio_Pickable_Gates", "Mivorio_PalmTreeLeft", "Mivorio_PalmTreeRight", "Mivorio_PalmTree_Small_1", "Mivorio_PalmTree_Small_2", "Mivorio_PalmTree_Small_3", "Mivorio_PalmTree_Small_4", "Mivorio_TallBush_1", "Mivorio_TallBush_2", "Mivorio_TallBush_3", "Mivorio_TallBush_Thick_1", "Mivorio_TallBush_Thick_2", "Mivorio_TallBush_Thick_3", "Mivorio_BushCircle_1", "Mivorio_BushCircle_2", "Mivorio_BushCircle_3", "Mivorio_BushCircle_Tiny_1", "Mivorio_BushCircle_Tiny_2", "Mivorio_BushCircle_Tiny_3", "Mivorio_BushCircle_Tiny_4", "Mivorio_BushCircle_Tiny_5", "Mivorio_BushCircle_Tiny_6", "Mivorio_BushCircle_Tiny_7", "Mivorio_BushCircle_Tiny_8", "Mivorio_BushCircle_Tiny_Flowered_1", "Mivorio_BushCircle_Tiny_Flowered_2", "Mivorio_BushCircle_Tiny_Flowered_3", "Mivorio_BushCircle_Tiny_Flowered_4", "Mivorio_BushCircle_Tiny_Flowered_5", "Mivorio_HayBale_Detailed", "Aica_Aica_HayBale_Simple", "Mivorio_CrystalUnorevia", "Mivorio_Web_Horizontal", "Mivorio_JungleStem_Corto", "Mivorio_LileaCup", "Mivorio_JungleStem_Largo", "Mivorio_PalmTree_Palmera_Fruits", "Mivorio_BananoTree_Full", "Mivorio_BananoTree_Height_1", "Mivorio_BananoTree_Empty", "Mivorio_Ivy_Taller", "Mivorio_Ivy_Taller_Full", "Mivorio_Ivy_Full", "Mivorio_Ivy", "Mivorio_Jungle_Fern_1", "Mivorio_Jungle_Fern_2", "Mivorio_Jungle_Fern_3", "Mivorio_Jungle_Fern_4", "Mivorio_Jungle_Fern_5", "Mivorio_Jungle_Fern_6", "Mivorio_Jungle_Fern_7", "Mivorio_Jungle_Ivy", "Mivorio_Jungle_Plant_Aerial_Roots", "Mivorio_Jungle_Plant_Rounded_1", "Mivorio_Jungle_Plant_Rounded_2", "Mivorio_Jungle_Plant_Rounded_3", "Mivorio_Jungle_Plant_Rounded_4", "Mivorio_Jungle_Plant_Rounded_5", "Mivorio_Jungle_Plant_Rounded_6", "Mivorio_Jungle_Plant_Rounded_AerialRoots_1", "Mivorio_Jungle_Plant_Rounded_AerialRoots_2", "Mivorio_Jungle_Plant_Rounded_AerialRoots_3", "Mivorio_Jungle_Plant_Rounded_AerialRoots_4", "Mivorio_Jungle_Plant_Rounded_AerialRoots_5", "Mivorio_Jungle_Plant_Rounded_AerialRoots_6", "Mivorio_Jungle_Ragged_Tree_1", "Mivorio_Jungle_Ragged_Tree_2", "Mivorio_Jungle_Ragged_Tree_3", "Mivorio_Jungle_Ragged_Tree_4", "Mivorio_Jungle_Ragged_Tree_5", "Mivorio_Jungle_Ragged_Tree_6", "Mivorio_PalmTree_Wide", "Mivorio_PalmTree_Wide_Fruits", "Mivorio_PalmTree_Wide_Hanging_Circle", "Mivorio_PalmTree_1", "Mivorio_PalmTree_2", "Mivorio_PalmTree_3", "Mivorio_PalmTree_4", "Mivorio_Bush_Cross", "Mivorio_Pot_1", "Mivorio_Pot_2", "Mivorio_Pot_3", "Mivorio_Pot_4", "Mivorio_Pot_Big_1", "Mivorio_Pot_Big_2", "Mivorio_Pot_Big_3", "Mivorio_Pot_Big_4", "Mivorio_Pot_Big_5", "Mivorio_Tree_Oval", "Mivorio_Tree_Spruce_1", "Mivorio_Tree_Spruce_2", "Mivorio_Tree_Spruce_Corrupted_1", "Mivorio_Tree_Spruce_Corrupted_2" };
        /// <summary>
        /// Static, so it is shared by every caller in the process rather than held per plugin
        /// instance.
        /// </summary>
        private static bool _hasConfiguredInWorld = false;

        /// <summary>
        /// Brings a Molten Hammer item back in line with the hammer prefab, so a dropped or
        /// reloaded copy keeps the prefab's shared data and drop prefab. Any other item is left
        /// untouched. So is any item when the call comes before the plugin or its hammer prefab is
        /// available.
        /// </summary>
        private static void RepairMoltenHammerDropPrefab(ItemDrop.ItemData item)
        {
            // A null item or null shared data returns at once, because the name and table checks
            // below read m_shared.
            if (item == null || item.m_shared == null)
            {
                return;
            }

            // When FindPlugin returns null, or the hammer prefab is not loaded yet, there is
            // nothing to align with and the item is left as it is.
            DalbeVelPlugin plugin = FindPlugin();
            if (plugin == null || plugin._mivorioMoltenHammer == null)
            {
                return;
            }

            ItemDrop hammerDrop = plugin._mivorioMoltenHammer.GetComponent<ItemDrop>();
            // The prefab's ItemDrop and its item data are the source of the shared data assigned
            // below, so without them nothing is changed.
            if (hammerDrop == null || hammerDrop.m_itemData == null || hammerDrop.m_itemData.m_shared == null)
            {
                return;
            }

            PieceTable hammerTable = plugin._mivorioMoltenHammer.GetComponent<PieceTable>();
            // Any one of three tests marks the item as the hammer. Its shared name equals "Molten
            // Hammer" exactly (ordinal, so case matters), or its build piece table is the same
            // object as the prefab's PieceTable, or its drop prefab is named
            // "Mivorio_MoltenHammer". When the prefab has no PieceTable the second test is
            // skipped, and matching rests on the two names alone.
            bool isMoltenHammer =
                string.Equals(item.m_shared.m_name, "Molten Hammer", StringComparison.Ordinal)
                || (hammerTable != null && item.m_shared.m_buildPieces == hammerTable)
                || (item.m_dropPrefab != null && string.Equals(item.m_dropPrefab.name, "Mivorio_MoltenHammer", StringComparison.Ordinal));
            if (!isMoltenHammer)
            {
                return;
            }

            // A missing drop prefab is filled in with the hammer prefab. An existing one is never
            // replaced, even when it is a different object.
            if (item.m_dropPrefab == null)
            {
                item.m_dropPrefab = plugin._mivorioMoltenHammer;
            }

            // This compares references, not contents. After the assignment the item holds the
            // prefab's own SharedData object, so any later change to that object shows on every
            // hammer item that passed through here.
            if (item.m_shared != hammerDrop.m_itemData.m_shared)
            {
                item.m_shared = hammerDrop.m_itemData.m_shared;
            }
        }

        /// <summary>
        /// The distance is 8 times the pot's scale, halved for big pots. Worked: a regular pot
        /// gives 8 × 0.6 = 4.8. A big pot gives 8 × 0.54 = 4.32, then × 0.5 = 2.16. A null name
        /// throws here.
        /// </summary>
        private static float GetPotPushDistance(string prefabName)
        {
            float distance = 8f * GetPotScale(prefabName);
            return prefabName.StartsWith("Mivorio_Pot_Big_", StringComparison.OrdinalIgnoreCase)
                ? distance * BigPotPushFactor
                : distance;
        }

        /// <summary>
        /// Regular pots get 0.6. Names starting with "Mivorio_Pot_Big_", in any case, get 0.6 × 0.9
        /// = 0.54. This prefix test has to stay the same as the one in GetPotPushDistance.
        /// Otherwise a big pot would get its scale from one rule and its distance from the other.
        /// </summary>
        private static float GetPotScale(string prefabName)
        {
            return prefabName.StartsWith("Mivorio_Pot_Big_", StringComparison.OrdinalIgnoreCase)
                ? PotRuntimeScale * BigPotExtraScale
                : PotRuntimeScale;
        }

        /// <summary>
        /// Builds the build and destroy sound names for each prefab, with keys compared without
        /// regard to case. Every entry is written with the indexer, so a name listed twice takes
        /// the last profile written without any error. The order of the blocks below therefore
        /// decides which profile wins, not the first mention.
        /// </summary>
        private static Dictionary<string, RequestedEffectProfile> CreateRequestedEffectProfiles()
        {
            var profiles = new Dictionary<string, RequestedEffectProfile>(StringComparer.OrdinalIgnoreCase);

            AddRequestedEffectProfiles(profiles, new[]
            {
                "Mivorio_WheatSack", "Mivorio_Wooden_ShortCrate", "Mivorio_BookAndQuill", "Mivorio_Wooden_Ladles", "Mivorio_HayBale_Detailed", "Mivorio_HayBale_Simple",
                "Mivorio_Web_Horizontal", "Mivorio_Web_Vertical", "Mivorio_Web_Tunnel", "Mivorio_CrystalUnorevia", "Mivorio_Painting_Meadows", "Mivorio_Painting_BlackForest",
                "Mivorio_Painting_Swamp", "Mivorio_Painting_Mountain", "Mivorio_Painting_Plains", "Mivorio_Painting_Mistland", "Mivorio_Painting_Ashland", "Mivorio_Painting_Ocean"
            }, "sfx_build_hammer_default", "sfx_wood_destroyed");

            AddRequestedEffectProfiles(profiles, new[]
            {
                "Mivorio_Table_Feasting", "Mivorio_Sofa_Victorian_Left", "Mivorio_Bench_Ornate", "Mivorio_Table_Nouveau", "Mivorio_Chair_Nouveau", "Mivorio_WoodenBucket_1",
                "Mivorio_FeedingTrough", "Mivorio_Chair_Viking", "Mivorio_Wardrobe_1", "Mivorio_Wooden_Stool", "Mivorio_BreweryBarrel", "Mivorio_WoodenBucket_2",
                "Mivorio_Table_Wooden", "Mivorio_Bench_Wood", "Mivorio_Bench_Garden", "Mivorio_Wardrobe_2", "Mivorio_HildirSofa_Left", "Mivorio_HildirSofa_Right",
                "Mivorio_Table_Hildir", "Mivorio_DvergrCrate", "Mivorio_Table_Center", "Mivorio_Table_Medieval", "Mivorio_Table_Round", "Mivorio_Coffin_Broken",
                "Mivorio_WoodenCross", "Mivorio_WoodenBoxes", "Mivorio_Wooden_Dresser"
            }, "sfx_build_hammer_wood", "sfx_wood_destroyed");

            AddRequestedEffectProfiles(profiles, new[] { "Mivorio_FryingPan", "Mivorio_OwlStatue_Bronze" }, "sfx_build_hammer_metal", "sfx_metal_destroyed");

            // A single profile with the default build sound and "sfx_metal_blocked" as the destroy
            // sound.
            profiles["Mivorio_ShipCannon"] = new RequestedEffectProfile("sfx_build_hammer_default", "sfx_metal_blocked");

            // These prefabs get a build sound and a null destroy list.
            foreach (string prefabName in new[] { "Mivorio_Vase", "Mivorio_Alcohol_BoxSet", "Mivorio_Alcohol", "Mivorio_Alcohol_Whiskey", "Mivorio_Alcohol_Bourbon", "Mivorio_Alcohol_CuresAll", "Mivorio_Alcohol_Cherry_Brandy" })
            {
                profiles[prefabName] = new RequestedEffectProfile(new[] { "sfx_build_hammer_default" }, null);
            }

            // The reverse case: a null build list and a single destroy sound.
            profiles["Mivorio_Chandelier_Iron"] = new RequestedEffectProfile(null, new[] { "sfx_metal_blocked" });
            profiles["Mivorio_Chandelier_Bronze"] = new RequestedEffectProfile(null, new[] { "sfx_metal_blocked" });
            profiles["Mivorio_Hanging_FishingNet"] = new RequestedEffectProfile("sfx_build_hammer_wood", "sfx_wood_destroyed");
            profiles["Mivorio_Fishing_Tramp"] = new RequestedEffectProfile(new[] { "sfx_build_hammer_wood" }, null);

            AddRequestedEffectProfiles(profiles, new[]
            {
                "Mivorio_Clutter_1", "Mivorio_Clutter_2", "Mivorio_Clutter_3", "Mivorio_BoxWithRope_1", "Mivorio_BoxWithRope_2", "Mivorio_BoxWithRope_3",
                "Mivorio_Tied_Sack_Small", "Mivorio_Tied_Sack_Big", "Mivorio_Wooden_Cage_Small", "Mivorio_Wooden_Cage_Medium", "Mivorio_Wooden_Cage_Big",
                "Mivorio_Sofa_Victorian_Right", "Mivorio_Gnome_Red", "Mivorio_Gnome_Green", "Mivorio_Wooden_BookShelf", "Mivorio_Wooden_Shelf", "Mivorio_Coffin_1",
                "Mivorio_Coffin_2", "Mivorio_WoodPole_WhitRope", "Mivorio_Timber_Knee", "Mivorio_DragonHead", "Mivorio_Net_Fence_1", "Mivorio_Net_Fence_2",
                "Mivorio_Tethered_Rope_1", "Mivorio_Tethered_Rope_2", "Mivorio_Wooden_Ornate_BookCase"
            }, "sfx_build_hammer_wood", "sfx_wood_destroyed");

            AddRequestedEffectProfiles(profiles, new[]
            {
                "Mivorio_Books_1", "Mivorio_Books_2", "Mivorio_Books_3", "Mivorio_Books_4", "Mivorio_Books_5", "Mivorio_Scroll_1", "Mivorio_Scroll_2", "Mivorio_Scroll_3",
                "Mivorio_Scroll_4", "Mivorio_OpenBook", "Mivorio_Catel_1", "Mivorio_Catel_2", "Mivorio_Catel_3", "Mivorio_Catel_4", "Mivorio_Catel_5", "Mivorio_Catel_6",
                "Mivorio_Pot_1", "Mivorio_Pot_2", "Mivorio_Pot_3", "Mivorio_Pot_4", "Mivorio_Pot_Big_1", "Mivorio_Pot_Big_2", "Mivorio_Pot_Big_3", "Mivorio_Pot_Big_4",
                "Mivorio_Pot_Big_5", "Mivorio_Medieval_Wheel", "Mivorio_Rope_1", "Mivorio_Rope_2", "Mivorio_Rope_3", "Mivorio_Rope_4", "Mivorio_Rope_Short_v1",
                "Mivorio_Rope_Short_v2", "Mivorio_Rope_26_v1", "Mivorio_Rope_26_v2", "Mivorio_Rope_Short_26_v1", "Mivorio_Rope_Short_26_v2", "Mivorio_Rope_Horizontal",
                "Mivorio_Rope_Vertical", "Mivorio_Clutter_Rope_1", "Mivorio_Clutter_Rope_2", "Mivorio_HangingRope_Wall_1", "Mivorio_HangingRope_Wall_2",
                "Mivorio_HangingRope_Wall_3", "Mivorio_HangingRope_Float"
            }, "sfx_build_hammer_default", "sfx_wood_destroyed");

            // Uses the array overload so that both destroy sounds go into one profile.
            AddRequestedEffectProfiles(profiles, new[] { "Mivorio_Cage_1", "Mivorio_Cage_2", "Mivorio_Iron_Bell" }, "sfx_build_hammer_metal", new[] { "sfx_metal_blocked", "sfx_metal_blocked_overlay" });

            // Two build sounds and two destroy sounds in one profile, mixing the wood and metal
            // names.
            profiles["Mivorio_Tethered_Chain"] = new RequestedEffectProfile(
                new[] { "sfx_build_hammer_wood", "sfx_build_hammer_metal" },
                new[] { "sfx_wood_destroyed", "sfx_metal_blocked" });
            profiles["Mivorio_Hanging_Float"] = new RequestedEffectProfile("sfx_build_hammer_wood", "sfx_wood_destroyed");
            profiles["Mivorio_MedievalBottle"] = new RequestedEffectProfile(new[] { "sfx_build_hammer_default" }, null);

            return profiles;
        }

        /// <summary>
        /// Passes both names straight to the two-string constructor. Each listed prefab gets its
        /// own new profile object.
        /// </summary>
        private static void AddRequestedEffectProfiles(Dictionary<string, RequestedEffectProfile> profiles, IEnumerable<string> prefabNames, string buildSfx, string destroySfx)
        {
            foreach (string prefabName in prefabNames)
            {
                profiles[prefabName] = new RequestedEffectProfile(buildSfx, destroySfx);
            }
        }

        /// <summary>
        /// Wraps buildSfx in a one-element array so that it can go to the array constructor
        /// together with several destroy sounds.
        /// </summary>
        private static void AddRequestedEffectProfiles(Dictionary<string, RequestedEffectProfile> profiles, IEnumerable<string> prefabNames, string buildSfx, string[] destroySfx)
        {
            foreach (string prefabName in prefabNames)
            {
                profiles[prefabName] = new RequestedEffectProfile(new[] { buildSfx }, destroySfx);
            }
        }

        /// <summary>
        /// Every setting is created here with a fixed value, before PatchAll. A patch that runs as
        /// soon as it is applied therefore already finds its settings set. Until Awake runs, the
        /// FixedSetting fields are null.
        /// </summary>
        private void Awake()
        {
            _enabled = new FixedSetting<bool>(true);
            _logChanges = new FixedSetting<bool>(true);
            _hangingRopeWallOffsetX = new FixedSetting<float>(0f);
            _hangingRopeWallOffsetY = new FixedSetting<float>(0f);
            _hangingRopeWallOffsetZ = new FixedSetting<float>(0f);
            // The default table name is the same string as the hammer's prefab name.
            // RepairMoltenHammerDropPrefab and ForcedPieceDisplayNames use that name too.
            _defaultPieceTable = new FixedSetting<string>("Mivorio_MoltenHammer");
            _moveHammerEntriesToDefaultTable = new FixedSetting<bool>(true);
            _addHammerMoltenRecipe = new FixedSetting<bool>(true);
            _hammerMoltenRecipeRequirements = new FixedSetting<string>("Wood:3,Stone:2");
            _configureTreeDrops = new FixedSetting<bool>(true);
            _willowTreeDrops = new FixedSetting<string>("Wood:4:8:1,FineWood:4:8:1");
            _swampTreeDrops = new FixedSetting<string>("Wood:4:4:1,ElderBark:4:4:1");
            _fixSwampTreeSounds = new FixedSetting<bool>(true);
            _addTreeSaplingsToCultivator = new FixedSetting<bool>(true);
            _swampGrownTreeScale = new FixedSetting<float>(2f);
            _treeSaplingGrowTime = new FixedSetting<float>(300f);
            _treeSaplingGrowTimeMax = new FixedSetting<float>(600f);
            _fixSkeletonMaterials = new FixedSetting<bool>(true);
            _skeletonStainColor = new FixedSetting<string>("0.67,0.48,0.30");
            _skeletonStainSaturation = new FixedSetting<float>(0.28f);
            _skeletonScale = new FixedSetting<float>(0.7f);
            _brightenSelectedStatues = new FixedSetting<bool>(true);
            _selectedStatueBrightness = new FixedSetting<float>(1.18f);
            _matchFaceToOdin = new FixedSetting<bool>(true);
            _replaceHeavyBuildDestroyedEffects = new FixedSetting<bool>(true);
            _heavyBuildDestroyedVfx = new FixedSetting<string>("vfx_stone_floor_2x2_destroyed");
            _heavyBuildDestroyedSfx = new FixedSetting<string>("sfx_rock_destroyed");
            _heavyBuildBuildSfx = new FixedSetting<string>("sfx_build_hammer_stone");
            _copyVanillaPieceEffects = new FixedSetting<bool>(true);

            // The Harmony id is the plugin GUID, so every patch from this plugin is grouped under
            // that one id. PatchAll applies every Harmony patch class in this assembly.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            Logger.LogInfo("MeltaNex loaded.");
        }
    }
}
