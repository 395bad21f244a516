/*
 * Declares a BepInEx plugin class, split across partial files, that holds its constants, fixed
 * settings, asset bundle and sprite fields, and a static table that maps prefab names to build and
 * destroy sound profiles. The profile table is built once by CreateEffectProfiles when the type
 * first loads, before any instance runs Awake. Awake gives each shown FixedSetting field its
 * default and then applies the Harmony patches, so settings are in place before any patched method
 * can read them. RepairMoltenHammerDropPrefab reaches instance state through FindPlugin and
 * repairs items it takes to be the molten hammer. The pot helpers derive scale and push distance
 * from a prefab name prefix.
 */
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
        /// The GUID is also the Harmony instance id in Awake, so a change here changes which id
        /// owns the applied patches.
        /// </summary>
        public const string PluginGuid = "dalbevel";
        public const string PluginName = "MeltaNex";
        public const string PluginVersion = "0.1.823";

        private const string OccultPillarRoundAPrefabName = "Mivorio_Stone_Pillar_Round_1";
        private const string OccultPillarRoundBPrefabName = "Mivorio_Stone_Pillar_Round_2";
        private const string OccultPillarSquareAPrefabName = "Mivorio_Stone_Pillar_Square_1";
        private const string OccultPillarSquareBPrefabName = "Mivorio_Stone_Pillar_Square_2";

        private const Piece.PieceCategory VegetationsCategory = (Piece.PieceCategory)2;
        private const Piece.PieceCategory HeavyBuildsCategory = (Piece.PieceCategory)3;
        private const Piece.PieceCategory BuildingCategory = (Piece.PieceCategory)5;

        /// <summary>
        /// Base scale for every pot prefab. Push distance is 8 times the pot's scale, so a regular
        /// pot gets 8 × 0.6 = 4.8.
        /// </summary>
        private const float PotRuntimeScale = 0.6f;
        /// <summary>
        /// Multiplied onto PotRuntimeScale for big pots only, giving 0.6 × 0.9 = 0.54.
        /// </summary>
        private const float BigPotExtraScale = 0.9f;
        /// <summary>
        /// Applied after scaling, and to big pots only. A big pot gets 8 × 0.54 = 4.32, then × 0.5
        /// = 2.16.
        /// </summary>
        private const float BigPotPushFactor = 0.5f;
        /// <summary>
        /// Filled by the static initializer when the type first loads. Lookups ignore case because
        /// CreateEffectProfiles builds it with an OrdinalIgnoreCase comparer.
        /// </summary>
        private static readonly Dictionary<string, EffectProfile> EffectProfilesByPrefab = CreateEffectProfiles();
        /// <summary>
        /// Each FixedSetting field stays null until Awake assigns it, so code that reads one must
        /// run after Awake.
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
        /// Unity sends OnApplicationQuit when shutdown begins. The flag lets other members tell
        /// that the game is closing.
        /// </summary>
        private void OnApplicationQuit() { _isQuitting = true; }

        private AssetBundle _ventanasBundle;
        private GameObject _mivorioMoltenHammer;
        private Sprite _mivorioMoltenHammerIcon;
        private static bool _hasConfiguredInWorld = false;

        /// <summary>
        /// Returns early and changes nothing when the item or its shared data is null, when
        /// FindPlugin gives no plugin, when the plugin has no hammer prefab, or when that prefab
        /// lacks an ItemDrop with shared data. Only then does it test whether the item is the
        /// hammer.
        /// </summary>
        private static void RepairMoltenHammerDropPrefab(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null)
            {
                return;
            }

            // The method is static, so it reaches the loaded hammer prefab through FindPlugin
            // rather than through this.
            DalbeVelPlugin plugin = FindPlugin();
            if (plugin == null || plugin._mivorioMoltenHammer == null)
            {
                return;
            }

            // The prefab's ItemDrop supplies the reference shared data that matched items are made
            // to point at.
            ItemDrop hammerDrop = plugin._mivorioMoltenHammer.GetComponent<ItemDrop>();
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
            // Items that fail all three tests are left untouched.
            if (!isMoltenHammer)
            {
                return;
            }

            // An existing drop prefab is kept even if it has another name. Only a missing one is
            // filled in with the hammer prefab.
            if (item.m_dropPrefab == null)
            {
                item.m_dropPrefab = plugin._mivorioMoltenHammer;
            }

            // The comparison is by reference. An item matched only by its "Molten Hammer" name,
            // but carrying its own shared object, is switched to the prefab's instance. After that
            // it compares equal and is left alone on later calls.
            if (item.m_shared != hammerDrop.m_itemData.m_shared)
            {
                item.m_shared = hammerDrop.m_itemData.m_shared;
            }
        }

        /// <summary>
        /// Example: "Mivorio_Pot_1" gives 8 × 0.6 = 4.8. "Mivorio_Pot_Big_2" gives 8 × 0.54 = 4.32,
        /// halved to 2.16. The prefix test matches GetPotScale's, so a big pot gets both its scale
        /// and its distance from the big-pot rule.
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
        /// Entries are written with the indexer, so a name listed in two groups keeps the profile
        /// from the last group that lists it rather than throwing. Each group pairs a list of
        /// prefab names with one build sound set and one destroy sound set.
        /// </summary>
        private static Dictionary<string, EffectProfile> CreateEffectProfiles()
        {
            // With OrdinalIgnoreCase, "mivorio_wheatsack" and "Mivorio_WheatSack" resolve to the
            // same entry, both when adding and when looking up.
            var profiles = new Dictionary<string, EffectProfile>(StringComparer.OrdinalIgnoreCase);

            AddEffectProfiles(profiles, new[]
            {
                "Mivorio_WheatSack", "Mivorio_Wooden_ShortCrate", "Mivorio_BookAndQuill", "Mivorio_Wooden_Ladles", "Mivorio_HayBale_Detailed", "Mivorio_HayBale_Simple",
                "Mivorio_Web_Horizontal", "Mivorio_Web_Vertical", "Mivorio_Web_Tunnel", "Mivorio_CrystalUnorevia", "Mivorio_Painting_Meadows", "Mivorio_Painting_BlackForest",
                "Mivorio_Painting_Swamp", "Mivorio_Painting_Mountain", "Mivorio_Painting_Plains", "Mivorio_Painting_Mistland", "Mivorio_Painting_Ashland", "Mivorio_Painting_Ocean"
            }, "sfx_build_hammer_default", "sfx_wood_destroyed");

            AddEffectProfiles(profiles, new[]
            {
                "Mivorio_Table_Feasting", "Mivorio_Sofa_Victorian_Left", "Mivorio_Bench_Ornate", "Mivorio_Table_Nouveau", "Mivorio_Chair_Nouveau", "Mivorio_WoodenBucket_1",
                "Mivorio_FeedingTrough", "Mivorio_Chair_Viking", "Mivorio_Wardrobe_1", "Mivorio_Wooden_Stool", "Mivorio_BreweryBarrel", "Mivorio_WoodenBucket_2",
                "Mivorio_Table_Wooden", "Mivorio_Bench_Wood", "Mivorio_Bench_Garden", "Mivorio_Wardrobe_2", "Mivorio_HildirSofa_Left", "Mivorio_HildirSofa_Right",
                "Mivorio_Table_Hildir", "Mivorio_DvergrCrate", "Mivorio_Table_Center", "Mivorio_Table_Medieval", "Mivorio_Table_Round", "Mivorio_Coffin_Broken",
                "Mivorio_WoodenCross", "Mivorio_WoodenBoxes", "Mivorio_Wooden_Dresser"
            }, "sfx_build_hammer_wood", "sfx_wood_destroyed");

            AddEffectProfiles(profiles, new[] { "Mivorio_FryingPan", "Mivorio_OwlStatue_Bronze" }, "sfx_build_hammer_metal", "sfx_metal_destroyed");

            // A single prefab: the default build sound with the metal-blocked destroy sound,
            // unlike the metal group above, which uses the metal build sound.
            profiles["Mivorio_ShipCannon"] = new EffectProfile("sfx_build_hammer_default", "sfx_metal_blocked");

            foreach (string prefabName in new[] { "Mivorio_Vase", "Mivorio_Alcohol_BoxSet", "Mivorio_Alcohol", "Mivorio_Alcohol_Whiskey", "Mivorio_Alcohol_Bourbon", "Mivorio_Alcohol_CuresAll", "Mivorio_Alcohol_Cherry_Brandy" })
            {
                // These prefabs get a build sound and null for destroy sounds. They go through the
                // array constructor directly.
                profiles[prefabName] = new EffectProfile(new[] { "sfx_build_hammer_default" }, null);
            }

            // The chandeliers are the reverse case: null for build sounds and only a destroy
            // sound.
            profiles["Mivorio_Chandelier_Iron"] = new EffectProfile(null, new[] { "sfx_metal_blocked" });
            profiles["Mivorio_Chandelier_Bronze"] = new EffectProfile(null, new[] { "sfx_metal_blocked" });
            profiles["Mivorio_Hanging_FishingNet"] = new EffectProfile("sfx_build_hammer_wood", "sfx_wood_destroyed");
            profiles["Mivorio_Fishing_Tramp"] = new EffectProfile(new[] { "sfx_build_hammer_wood" }, null);

            AddEffectProfiles(profiles, new[]
            {
                "Mivorio_Clutter_1", "Mivorio_Clutter_2", "Mivorio_Clutter_3", "Mivorio_BoxWithRope_1", "Mivorio_BoxWithRope_2", "Mivorio_BoxWithRope_3",
                "Mivorio_Tied_Sack_Small", "Mivorio_Tied_Sack_Big", "Mivorio_Wooden_Cage_Small", "Mivorio_Wooden_Cage_Medium", "Mivorio_Wooden_Cage_Big",
                "Mivorio_Sofa_Victorian_Right", "Mivorio_Gnome_Red", "Mivorio_Gnome_Green", "Mivorio_Wooden_BookShelf", "Mivorio_Wooden_Shelf", "Mivorio_Coffin_1",
                "Mivorio_Coffin_2", "Mivorio_WoodPole_WhitRope", "Mivorio_Timber_Knee", "Mivorio_DragonHead", "Mivorio_Net_Fence_1", "Mivorio_Net_Fence_2",
                "Mivorio_Tethered_Rope_1", "Mivorio_Tethered_Rope_2", "Mivorio_Wooden_Ornate_BookCase"
            }, "sfx_build_hammer_wood", "sfx_wood_destroyed");

            AddEffectProfiles(profiles, new[]
            {
                "Mivorio_Books_1", "Mivorio_Books_2", "Mivorio_Books_3", "Mivorio_Books_4", "Mivorio_Books_5", "Mivorio_Scroll_1", "Mivorio_Scroll_2", "Mivorio_Scroll_3",
                "Mivorio_Scroll_4", "Mivorio_OpenBook", "Mivorio_Catel_1", "Mivorio_Catel_2", "Mivorio_Catel_3", "Mivorio_Catel_4", "Mivorio_Catel_5", "Mivorio_Catel_6",
                "Mivorio_Pot_1", "Mivorio_Pot_2", "Mivorio_Pot_3", "Mivorio_Pot_4", "Mivorio_Pot_Big_1", "Mivorio_Pot_Big_2", "Mivorio_Pot_Big_3", "Mivorio_Pot_Big_4",
                "Mivorio_Pot_Big_5", "Mivorio_Medieval_Wheel", "Mivorio_Rope_1", "Mivorio_Rope_2", "Mivorio_Rope_3", "Mivorio_Rope_4", "Mivorio_Rope_Short_v1",
                "Mivorio_Rope_Short_v2", "Mivorio_Rope_26_v1", "Mivorio_Rope_26_v2", "Mivorio_Rope_Short_26_v1", "Mivorio_Rope_Short_26_v2", "Mivorio_Rope_Horizontal",
                "Mivorio_Rope_Vertical", "Mivorio_Clutter_Rope_1", "Mivorio_Clutter_Rope_2", "Mivorio_HangingRope_Wall_1", "Mivorio_HangingRope_Wall_2",
                "Mivorio_HangingRope_Wall_3", "Mivorio_HangingRope_Float"
            }, "sfx_build_hammer_default", "sfx_wood_destroyed");

            // The array overload gives these one metal build sound and two destroy sounds, the
            // blocked sound plus its overlay.
            AddEffectProfiles(profiles, new[] { "Mivorio_Cage_1", "Mivorio_Cage_2", "Mivorio_Iron_Bell" }, "sfx_build_hammer_metal", new[] { "sfx_metal_blocked", "sfx_metal_blocked_overlay" });

            // The only entry with two sounds on each side, one wood and one metal for both build
            // and destroy.
            profiles["Mivorio_Tethered_Chain"] = new EffectProfile(
                new[] { "sfx_build_hammer_wood", "sfx_build_hammer_metal" },
                new[] { "sfx_wood_destroyed", "sfx_metal_blocked" });
            profiles["Mivorio_Hanging_Float"] = new EffectProfile("sfx_build_hammer_wood", "sfx_wood_destroyed");
            profiles["Mivorio_MedievalBottle"] = new EffectProfile(new[] { "sfx_build_hammer_default" }, null);

            return profiles;
        }

        /// <summary>
        /// Passes both names straight to the two-string EffectProfile constructor and overwrites
        /// any earlier entry for the same name.
        /// </summary>
        private static void AddEffectProfiles(Dictionary<string, EffectProfile> profiles, IEnumerable<string> prefabNames, string buildSfx, string destroySfx)
        {
            foreach (string prefabName in prefabNames)
            {
                profiles[prefabName] = new EffectProfile(buildSfx, destroySfx);
            }
        }

        /// <summary>
        /// Wraps the single build sound in a one-element array so it can pair with a destroy sound
        /// array in the array constructor. It overwrites earlier entries the same way.
        /// </summary>
        private static void AddEffectProfiles(Dictionary<string, EffectProfile> profiles, IEnumerable<string> prefabNames, string buildSfx, string[] destroySfx)
        {
            foreach (string prefabName in prefabNames)
            {
                profiles[prefabName] = new EffectProfile(new[] { buildSfx }, destroySfx);
            }
        }

        /// <summary>
        /// Unity calls Awake once when the plugin component is created. Every shown setting is
        /// assigned here before PatchAll, so a patched method that runs right after patching finds
        /// its settings set rather than null.
        /// </summary>
        private void Awake()
        {
            _enabled = new FixedSetting<bool>(true);
            _logChanges = new FixedSetting<bool>(true);
            _hangingRopeWallOffsetX = new FixedSetting<float>(0f);
            _hangingRopeWallOffsetY = new FixedSetting<float>(0f);
            _hangingRopeWallOffsetZ = new FixedSetting<float>(0f);
            // The default piece table is named after the molten hammer prefab, the same name
            // RepairMoltenHammerDropPrefab checks on drop prefabs.
            _defaultPieceTable = new FixedSetting<string>("Mivorio_MoltenHammer");
            _moveHammerEntriesToDefaultTable = new FixedSetting<bool>(true);
            _addHammerMoltenRecipe = new FixedSetting<bool>(true);
            _hammerMoltenRecipeRequirements = new FixedSetting<string>("Wood:3,Stone:2");
            _configureTreeDrops = new FixedSetting<bool>(true);
            _willowTreeDrops = new FixedSetting<string>("Wood:4:8:1,FineWood:4:8:1");
            _swampTreeDrops = new FixedSetting<string>("Wood:4:4:1,ElderBark:4:4:1");
            _fixSwampTreeSounds = new FixedSetting<bool>(true);
            _addTreeSaplingsToCultivator = new FixedSetting<bool>(true);
            // Swamp grown-tree scale is 2, and sapling grow time runs from 300 to 600. The minimum
            // is kept below the maximum.
            _swampGrownTreeScale = new FixedSetting<float>(2f);
            _treeSaplingGrowTime = new FixedSetting<float>(300f);
            _treeSaplingGrowTimeMax = new FixedSetting<float>(600f);
            _fixSkeletonMaterials = new FixedSetting<bool>(true);
            _skeletonStainColor = new FixedSetting<string>("0.67,0.48,0.30");
            _skeletonStainSaturation = new FixedSetting<float>(0.28f);
            _skeletonScale = new FixedSetting<float>(0.7f);
            _brightenSelectedStatues = new FixedSetting<bool>(true);
            // Brightness 1.18 is above 1, so selected statues come out brighter than their base
            // when the brightening flag is on.
            _selectedStatueBrightness = new FixedSetting<float>(1.18f);
            _matchFaceToOdin = new FixedSetting<bool>(true);
            _replaceHeavyBuildDestroyedEffects = new FixedSetting<bool>(true);
            // The heavy-build defaults name a VFX, a destroy SFX and a build SFX by prefab name.
            // They take effect only while the replace flag above is true.
            _heavyBuildDestroyedVfx = new FixedSetting<string>("vfx_stone_floor_2x2_destroyed");
            _heavyBuildDestroyedSfx = new FixedSetting<string>("sfx_rock_destroyed");
            _heavyBuildBuildSfx = new FixedSetting<string>("sfx_build_hammer_stone");
            _copyVanillaPieceEffects = new FixedSetting<bool>(true);

            // PatchAll with no arguments applies every Harmony patch class in the calling
            // assembly, under the PluginGuid id.
            _harmony = new Harmony(PluginGuid);
            _harmony.PatchAll();
            // Logger is the ManualLogSource that BaseUnityPlugin provides. This message is written
            // only after patching returns without throwing.
            Logger.LogInfo("MeltaNex loaded.");
        }
    }
}
