/*
 * Holds static lookup data keyed by prefab name. It has three kinds of table: membership sets that
 * sort pieces into categories or special handling, dictionaries that map a name to a cost string,
 * label, offset, effect source or tuning override, and fixed-size arrays that give an order. Every
 * string-keyed set and dictionary uses StringComparer.OrdinalIgnoreCase, so "mivorio_pot_1" and
 * "Mivorio_Pot_1" find the same entry. The static readonly fields are set once at type
 * initialization, in the order written, which is why the two sets built from arrays come after
 * those arrays. Tables link only through matching name strings, so renaming a prefab means editing
 * every table that lists it.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel;

public partial class DalbeVelPlugin : BaseUnityPlugin
{
	/// <summary>
	/// Computed once, at type initialization, by Valheim's deterministic GetStableHashCode, so the
	/// value is the same on every run and every machine, which string.GetHashCode does not promise.
	/// The hash is taken over the exact characters "Molten Hammer", capitals and space included, so
	/// it will in general differ from the hash of "molten hammer" or of "moltenHammerList", the
	/// lower-camel name listed in NonBuildableMivorioPrefabNames. Because the field is public and
	/// already computed, callers can compare an incoming hash against it directly instead of
	/// hashing the string again each time.
	/// </summary>
	public static readonly int MoltenHammerAliasHash = StringExtensionMethods.GetStableHashCode("Molten Hammer");

	/// <summary>
	/// Holds 39 names: 35 end in _mivorio, three begin with mivorio_ (the horizontal, tunnel and
	/// vertical webs) and one, clutter_tableset_bal, ends in _bal. They cover gateways, webs, a
	/// cabinet, potion and bottle clutter, a skeleton puppet, target dummies, four paintings, a
	/// crystal panel, bellows, a wall scroll, and swamp and willow trees with their logs, stubs,
	/// saplings and seeds. Lookups ignore case, so "painting1_mivorio" matches "Painting1_mivorio".
	/// Membership here does not stop a name from having per-prefab data:
	/// clutter_alcoholbottle1_mivorio is also the only key of DestroyedVisualSourceByPrefab.
	/// </summary>
	private static readonly HashSet<string> ExcludedPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"gateway_black_mivorio", "gateway_white_mivorio", "spiderWeb4_mivorio", "spiderWeb5_mivorio", "spiderWeb6_mivorio", "mivorio_horizontal_web", "mivorio_tunnel_web", "mivorio_vertical_web", "cabinet_mivorio", "clutter_potion1_mivorio",
		"clutter_potion2_mivorio", "clutter_potion3_mivorio", "clutter_potion4_mivorio", "clutter_potionSet_mivorio", "clutter_alcoholbottle1_mivorio", "clutter_alcoholbottleSet_mivorio", "skeleton_puppet3_mivorio", "target_dummy1_mivorio", "target_dummy_mivorio", "target_practice_2_mivorio",
		"Painting1_mivorio", "Painting2_mivorio", "Painting3_mivorio", "Painting4_mivorio", "crystal_panel_mivorio", "MedievalBellows_mivorio", "clutter_tableset_bal", "wallscroll_mivorio", "SwampTree_mivorio", "Willow_mivorio",
		"Wet_log_mivorio", "Wet_log_half_mivorio", "WetTree_Stub_mivorio", "Willow_log_mivorio", "Willow_Stub_mivorio", "Swamp_Sapling_mivorio", "Willow_Sapling_mivorio", "SwampSeed_mivorio", "WillowSeed_mivorio"
	};

	/// <summary>
	/// Besides furniture this also holds ropes, pots, rugs, paintings and books, so it is wider
	/// than MivorioCatFurniture. For example, Mivorio_Rope_1 is also in MivorioCatBuilding and
	/// Mivorio_Books_1 in RecuperacionPrefabNames.
	/// </summary>
	private static readonly HashSet<string> FurniturePrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_WheatSack", "Mivorio_Wooden_ShortCrate", "Mivorio_Table_Feasting", "Mivorio_Sofa_Victorian_Left", "Mivorio_Sofa_Victorian_Right", "Mivorio_Bench_Ornate", "Mivorio_Table_Nouveau", "Mivorio_Chair_Nouveau", "Mivorio_WoodenBucket_1", "Mivorio_FeedingTrough",
		"Mivorio_BookAndQuill", "Mivorio_Chair_Viking", "Mivorio_Wardrobe_1", "Mivorio_FryingPan", "Mivorio_Wooden_Ladles", "Mivorio_Wooden_Stool", "Mivorio_BreweryBarrel", "Mivorio_WoodenBucket_2", "Mivorio_Table_Wooden", "Mivorio_Bench_Wood",
		"Mivorio_Bench_Garden", "Mivorio_MedievalBottle", "Mivorio_Wardrobe_2", "Mivorio_HayBale_Detailed", "Mivorio_HayBale_Simple", "Mivorio_HildirSofa_Left", "Mivorio_HildirSofa_Right", "Mivorio_Table_Hildir", "Mivorio_DvergrCrate", "Mivorio_Table_Center",
		"Mivorio_Table_Medieval", "Mivorio_Table_Round", "Mivorio_OwlStatue_Bronze", "Mivorio_CrystalUnorevia", "Mivorio_Wooden_Dresser", "Mivorio_Painting_Meadows", "Mivorio_Painting_BlackForest", "Mivorio_Painting_Swamp", "Mivorio_Painting_Mountain", "Mivorio_Painting_Plains",
		"Mivorio_Painting_Mistland", "Mivorio_Painting_Ashland", "Mivorio_Painting_Ocean", "Mivorio_Clutter_Rope_1", "Mivorio_Clutter_Rope_2", "Mivorio_HangingRope_Wall_1", "Mivorio_Rope_1", "Mivorio_Rope_2", "Mivorio_Rope_3", "Mivorio_Rope_4",
		"Mivorio_WoodPole_WhitRope", "Mivorio_Rope_26_v1", "Mivorio_Rope_26_v2", "Mivorio_Rope_Short_26_v1", "Mivorio_Rope_Short_26_v2", "Mivorio_Rope_Short_v1", "Mivorio_Rope_Short_v2", "Mivorio_Hanging_FishingNet", "Mivorio_Hanging_Float", "Mivorio_HangingRope_Float",
		"Mivorio_HangingRope_Wall_2", "Mivorio_HangingRope_Wall_3", "Mivorio_Rope_Horizontal", "Mivorio_Rope_Vertical", "Mivorio_Tethered_Chain", "Mivorio_Tethered_Rope_1", "Mivorio_Tethered_Rope_2", "Mivorio_Tied_Sack_Small", "Mivorio_Tied_Sack_Big", "Mivorio_Timber_Knee",
		"Mivorio_DragonHead", "Mivorio_Wooden_Cage_Small", "Mivorio_Wooden_Cage_Medium", "Mivorio_Wooden_Cage_Big", "Mivorio_Medieval_Wheel", "Mivorio_Pot_Big_1", "Mivorio_Pot_Big_2", "Mivorio_Pot_Big_3", "Mivorio_Pot_Big_4", "Mivorio_Pot_Big_5",
		"Mivorio_Pot_1", "Mivorio_Pot_2", "Mivorio_Pot_3", "Mivorio_Pot_4", "Mivorio_Rug_3x2_v1", "Mivorio_Rug_3x2_v2", "Mivorio_Rug_3x2_v3", "Mivorio_Rug_3x2_v4", "Mivorio_Rug_4x2_v1", "Mivorio_Rug_4x2_v2",
		"Mivorio_Rug_4x2_v3", "Mivorio_Rug_Circle_v1", "Mivorio_Rug_Circle_v2", "Mivorio_Rug_Small_v1", "Mivorio_Rug_Small_v2", "Mivorio_Rug_Small_v3", "Mivorio_Rug_Small_v4", "Mivorio_Gnome_Red", "Mivorio_Gnome_Green", "Mivorio_Books_1",
		"Mivorio_Books_2", "Mivorio_Books_3", "Mivorio_Books_4", "Mivorio_Books_5", "Mivorio_OpenBook", "Mivorio_Scroll_1", "Mivorio_Scroll_2", "Mivorio_Scroll_3", "Mivorio_Scroll_4", "Mivorio_Wooden_BookShelf",
		"Mivorio_Wooden_Shelf", "Mivorio_Chandelier_Iron", "Mivorio_Chandelier_Bronze"
	};

	/// <summary>
	/// The four pillar entries use the same name members as the requirement, display-name and order
	/// tables. Membership here does not imply a _customOrderHeavy entry: the stalagmite, crosses,
	/// graves, statues other than the guardian, and the stone arch, floor, wall and wall head are
	/// not in it. _customOrderHeavy also adds Mivorio_Iron_Bell and the two iron cages, which are not
	/// in this set.
	/// </summary>
	private static readonly HashSet<string> HeavyBuildPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Stone_Throne", "Mivorio_Stone_Altar", "Mivorio_StalagmiteFormation", DalbeVelPlugin.OccultPillarRoundAPrefabName, DalbeVelPlugin.OccultPillarRoundBPrefabName, DalbeVelPlugin.OccultPillarSquareAPrefabName, DalbeVelPlugin.OccultPillarSquareBPrefabName, "Mivorio_Stone_Tombs_1", "Mivorio_Stone_Tombs_2", "Mivorio_Statue_Guardian",
		"Mivorio_Stone_Fence", "Mivorio_Cross_1", "Mivorio_Cross_2", "Mivorio_Graves_1", "Mivorio_Graves_2", "Mivorio_Statue_Death", "Mivorio_Statue_Dwarven_1", "Mivorio_Statue_Dwarven_2", "Mivorio_Statue_Dwarven_3", "Mivorio_Statue_Wolf_Left",
		"Mivorio_Statue_Wolf_Right", "Mivorio_Stone_Arch_1", "Mivorio_Stone_Floor", "Mivorio_Stone_Wall", "Mivorio_Stone_Wall_Head"
	};

	/// <summary>
	/// Holds 35 names, and each one has both a RequirementsByPrefab cost and a
	/// ForcedPieceDisplayNames label. The first 15 are books, scrolls, shelves, the ornate bookcase
	/// and the chandeliers; all but Mivorio_Wooden_Ornate_BookCase are also in
	/// FurniturePrefabNames. Next come the iron cages, plain skeletons and coffins 1 and 2, all six
	/// of which are in MivorioCatDungeon. The last 14, Mivorio_Cross_1 through
	/// Mivorio_Stone_Wall_Head, are the last 14 of HeavyBuildPrefabNames in the same order. Each of
	/// them costs only Stone, from 4 for a cross or grave to 25 for either wolf statue.
	/// </summary>
	private static readonly HashSet<string> RecuperacionPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Books_1", "Mivorio_Books_2", "Mivorio_Books_3", "Mivorio_Books_4", "Mivorio_Books_5", "Mivorio_OpenBook", "Mivorio_Scroll_1", "Mivorio_Scroll_2", "Mivorio_Scroll_3", "Mivorio_Scroll_4",
		"Mivorio_Wooden_BookShelf", "Mivorio_Wooden_Shelf", "Mivorio_Wooden_Ornate_BookCase", "Mivorio_Chandelier_Iron", "Mivorio_Chandelier_Bronze", "Mivorio_Cage_1", "Mivorio_Cage_2", "Mivorio_Skeleton_1", "Mivorio_Skeleton_2", "Mivorio_Coffin_1",
		"Mivorio_Coffin_2", "Mivorio_Cross_1", "Mivorio_Cross_2", "Mivorio_Graves_1", "Mivorio_Graves_2", "Mivorio_Statue_Death", "Mivorio_Statue_Dwarven_1", "Mivorio_Statue_Dwarven_2", "Mivorio_Statue_Dwarven_3", "Mivorio_Statue_Wolf_Left",
		"Mivorio_Statue_Wolf_Right", "Mivorio_Stone_Arch_1", "Mivorio_Stone_Floor", "Mivorio_Stone_Wall", "Mivorio_Stone_Wall_Head"
	};

	/// <summary>
	/// Maps each of the six Mivorio_Catel keys to its own name plus ".png", for example
	/// Mivorio_Catel_3 to "Mivorio_Catel_3.png". Keys match in any case, but the value comes back
	/// exactly as written, so a lookup with "mivorio_catel_3" still yields the capitalised file
	/// name. The same six names are the last six entries of _customOrderMisc, each costs
	/// "Wood:1,Coal:1" in RequirementsByPrefab, and each has a ForcedPieceDisplayNames label. No
	/// other prefab in these tables has an icon file entry, so TryGetValue returns false for every
	/// other name.
	/// </summary>
	private static readonly Dictionary<string, string> PieceIconFileNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Catel_1"] = "Mivorio_Catel_1.png",
		["Mivorio_Catel_2"] = "Mivorio_Catel_2.png",
		["Mivorio_Catel_3"] = "Mivorio_Catel_3.png",
		["Mivorio_Catel_4"] = "Mivorio_Catel_4.png",
		["Mivorio_Catel_5"] = "Mivorio_Catel_5.png",
		["Mivorio_Catel_6"] = "Mivorio_Catel_6.png"
	};

	/// <summary>
	/// Holds the same 22 names, in the same order, as _customOrderNature.
	/// Mivorio_StalagmiteFormation is the only entry absent from VegetationPrefabNames. It is also
	/// in HeavyBuildPrefabNames and has a BuildingWorkbench override in PieceTuningOverrides.
	/// Mivorio_Palm_sappling_4, with a lowercase s, still matches through the case-insensitive
	/// comparer.
	/// </summary>
	private static readonly HashSet<string> MivorioCatNature = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Swamp_Tree_1_Sappling", "Mivorio_Dead_Tree_Sappling", "Mivorio_Willow_Tree_1_Sappling", "Mivorio_Willow_Tree_Sappling_2", "Mivorio_Sakura_Tree_Sappling", "Mivorio_Palm_Sappling_1", "Mivorio_Palm_Sappling_2", "Mivorio_Palm_Sappling_3", "Mivorio_Palm_sappling_4", "Mivorio_Palm_Sappling_5",
		"Mivorio_Palm_Sappling_6", "Mivorio_Jungle_Foliage_1", "Mivorio_Jungle_Foliage_2", "Mivorio_Jungle_Foliage_3", "Mivorio_Jungle_Foliage_4", "Mivorio_Jungle_Foliage_5", "Mivorio_Jungle_Foliage_6", "Mivorio_Jungle_Foliage_7", "Mivorio_Jungle_Foliage_8", "Mivorio_Jungle_Foliage_9",
		"Mivorio_Jungle_Foliage_10", "Mivorio_StalagmiteFormation"
	};

	/// <summary>
	/// Both chandeliers are also in FurniturePrefabNames and RecuperacionPrefabNames, and both
	/// are ordered in _customOrderFurniture.
	/// </summary>
	private static readonly HashSet<string> MivorioCatLighting = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Chandelier_Iron", "Mivorio_Chandelier_Bronze"
	};

	/// <summary>
	/// The first 37 entries match _customOrderBuilding name for name and in the same order. The
	/// remaining ten are not in that array. The clutter ropes are ordered in _customOrderFurniture,
	/// and Mivorio_Stone_Fence and the four pillars in _customOrderHeavy. The stone floor, wall and
	/// arch are in none of the _customOrder arrays.
	/// </summary>
	private static readonly HashSet<string> MivorioCatBuilding = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Rope_1", "Mivorio_Rope_2", "Mivorio_Rope_3", "Mivorio_Rope_4", "Mivorio_Rope_Short_v1", "Mivorio_Rope_Short_v2", "Mivorio_WoodPole_WhitRope", "Mivorio_Rope_26_v1", "Mivorio_Rope_26_v2", "Mivorio_Rope_Short_26_v1",
		"Mivorio_Rope_Short_26_v2", "Mivorio_Hanging_Float", "Mivorio_Hanging_FishingNet", "Mivorio_Rope_Horizontal", "Mivorio_Rope_Vertical", "Mivorio_Tethered_Chain", "Mivorio_Tethered_Rope_1", "Mivorio_Tethered_Rope_2", "Mivorio_Timber_Knee", "Mivorio_DragonHead",
		"Mivorio_Net_Fence_1", "Mivorio_Net_Fence_2", "Mivorio_Window_2x1", "Mivorio_Window_2x2_v1", "Mivorio_Window_2x2_v2", "Mivorio_Window_2x2_v3", "Mivorio_Window_2x2_v4", "Mivorio_Window_3x1", "Mivorio_Window_3x2_v1", "Mivorio_Window_3x2_v2",
		"Mivorio_Window_3x2_v3", "Mivorio_Window_3x2_v4", "Mivorio_Window_4x1", "Mivorio_Window_4x2_v1", "Mivorio_Window_4x2_v2", "Mivorio_Window_4x2_v3", "Mivorio_Window_4x2_v4", "Mivorio_Clutter_Rope_1", "Mivorio_Clutter_Rope_2", "Mivorio_Stone_Floor",
		"Mivorio_Stone_Wall", "Mivorio_Stone_Arch_1", "Mivorio_Stone_Fence", DalbeVelPlugin.OccultPillarRoundAPrefabName, DalbeVelPlugin.OccultPillarRoundBPrefabName, DalbeVelPlugin.OccultPillarSquareAPrefabName, DalbeVelPlugin.OccultPillarSquareBPrefabName
	};

	/// <summary>
	/// Holds 26 names. All are in _customOrderFurniture except Mivorio_Wooden_BookShelf, which is
	/// in none of the _customOrder arrays.
	/// </summary>
	private static readonly HashSet<string> MivorioCatFurniture = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Wardrobe_1", "Mivorio_Wardrobe_2", "Mivorio_Wooden_Dresser", "Mivorio_Wooden_Stool", "Mivorio_Chair_Viking", "Mivorio_Chair_Nouveau", "Mivorio_Bench_Ornate", "Mivorio_Bench_Garden", "Mivorio_Bench_Wood", "Mivorio_Table_Round",
		"Mivorio_Table_Medieval", "Mivorio_Table_Hildir", "Mivorio_Table_Nouveau", "Mivorio_Table_Wooden", "Mivorio_Table_Center", "Mivorio_HildirSofa_Left", "Mivorio_HildirSofa_Right", "Mivorio_Sofa_Victorian_Right", "Mivorio_Sofa_Victorian_Left", "Mivorio_Gnome_Red",
		"Mivorio_Gnome_Green", "Mivorio_BreweryBarrel", "Mivorio_Wooden_BookShelf", "Mivorio_Wooden_Shelf", "Mivorio_Table_Feasting", "Mivorio_Wooden_Ornate_BookCase"
	};

	/// <summary>
	/// Holds 21 names. The prisoner skeletons, broken coffin, webs and cannon are ordered in
	/// _customOrderMisc, the altar, guardian and cages in _customOrderHeavy, and coffins 1 and 2
	/// in _customOrderBuilding. The crosses, graves, death statue and plain skeletons are in none
	/// of the _customOrder arrays.
	/// </summary>
	private static readonly HashSet<string> MivorioCatDungeon = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Cross_1", "Mivorio_Cross_2", "Mivorio_Graves_1", "Mivorio_Graves_2", "Mivorio_Statue_Death", "Mivorio_Statue_Guardian", "Mivorio_Stone_Altar", "Mivorio_ShipCannon", "Mivorio_Coffin_1", "Mivorio_Coffin_2",
		"Mivorio_Coffin_Broken", "Mivorio_Cage_1", "Mivorio_Cage_2", "Mivorio_Skeleton_1", "Mivorio_Skeleton_2", "Mivorio_Skeleton_Prisoner_1", "Mivorio_Skeleton_Prisoner_2", "Mivorio_Skeleton_Prisoner_3", "Mivorio_Web_Horizontal", "Mivorio_Web_Vertical",
		"Mivorio_Web_Tunnel"
	};

	/// <summary>
	/// Exactly MivorioCatNature without Mivorio_StalagmiteFormation (21 names), in a different
	/// order. A sapling added to one set and not the other makes the two diverge.
	/// </summary>
	private static readonly HashSet<string> VegetationPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Palm_Sappling_1", "Mivorio_Palm_Sappling_2", "Mivorio_Palm_Sappling_3", "Mivorio_Palm_sappling_4", "Mivorio_Palm_Sappling_5", "Mivorio_Palm_Sappling_6", "Mivorio_Jungle_Foliage_1", "Mivorio_Jungle_Foliage_2", "Mivorio_Jungle_Foliage_3", "Mivorio_Jungle_Foliage_4",
		"Mivorio_Jungle_Foliage_5", "Mivorio_Jungle_Foliage_6", "Mivorio_Jungle_Foliage_7", "Mivorio_Jungle_Foliage_8", "Mivorio_Jungle_Foliage_9", "Mivorio_Jungle_Foliage_10", "Mivorio_Dead_Tree_Sappling", "Mivorio_Sakura_Tree_Sappling", "Mivorio_Willow_Tree_Sappling_2", "Mivorio_Swamp_Tree_1_Sappling",
		"Mivorio_Willow_Tree_1_Sappling"
	};

	/// <summary>
	/// Holds jungle foliage 1, 2, 3 and 8. All four have a push distance of 8 in
	/// JungleFoliagePlayerPushDistanceByPrefab. Foliage 8 is the only member that is not also in
	/// JungleFoliageGroundFixPrefabNames, so a name can be in this set with or without the
	/// ground-fix entry. Each member costs "Wood:1" in RequirementsByPrefab and is listed in both
	/// MivorioCatNature and VegetationPrefabNames, but none has a ForcedPieceDisplayNames label.
	/// </summary>
	private static readonly HashSet<string> JungleFoliageNoColliderPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Jungle_Foliage_1", "Mivorio_Jungle_Foliage_2", "Mivorio_Jungle_Foliage_3", "Mivorio_Jungle_Foliage_8"
	};

	/// <summary>
	/// Declared with the same case-insensitive comparer as the other foliage sets but with no
	/// initial members, so Contains returns false for every name as declared. readonly fixes only
	/// the reference: entries added later with Add would match in any casing.
	/// </summary>
	private static readonly HashSet<string> JungleFoliageCenterStemPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Holds nine pots, Big 1 to 5 and 1 to 4. Each also has a PieceTuningOverride whose only
	/// non-null argument is "piece_workbench" in fourth place, a cost of "Wood:1,Stone:1", a
	/// "Potted" label in ForcedPieceDisplayNames, and a place in both FurniturePrefabNames and
	/// _customOrderFurniture. In each pot's cost one of the two items, Stone, is in
	/// StoneConstructionMaterials, and Wood is in neither material set. HashSet enumeration order
	/// is not guaranteed, so the order listed here only aids reading and has no effect on
	/// membership tests.
	/// </summary>
	private static readonly HashSet<string> PotPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Pot_Big_1", "Mivorio_Pot_Big_2", "Mivorio_Pot_Big_3", "Mivorio_Pot_Big_4", "Mivorio_Pot_Big_5", "Mivorio_Pot_1", "Mivorio_Pot_2", "Mivorio_Pot_3", "Mivorio_Pot_4"
	};

	/// <summary>
	/// Lists the 13 rugs: 3x2 in four variants, 4x2 in three, round in two and small in four; there
	/// is no 4x2 v4. The explicit size 13 must equal the number of initializers or the compiler
	/// rejects the line, so adding a rug means raising the size as well. Every rug costs "Wood:1"
	/// and has a RugDisplayNames entry. _customOrderFurniture holds the same 13 names but starts
	/// with the round and small rugs, so the order here is not the order that array gives.
	/// </summary>
	private static readonly string[] RugPrefabNames = new string[13]
	{
		"Mivorio_Rug_3x2_v1", "Mivorio_Rug_3x2_v2", "Mivorio_Rug_3x2_v3", "Mivorio_Rug_3x2_v4", "Mivorio_Rug_4x2_v1", "Mivorio_Rug_4x2_v2", "Mivorio_Rug_4x2_v3", "Mivorio_Rug_Circle_v1", "Mivorio_Rug_Circle_v2", "Mivorio_Rug_Small_v1",
		"Mivorio_Rug_Small_v2", "Mivorio_Rug_Small_v3", "Mivorio_Rug_Small_v4"
	};

	/// <summary>
	/// Built from RugPrefabNames so that membership tests ignore case and need no scan of the
	/// array. Static field initializers run in the order written, so RugPrefabNames is already
	/// filled when this line runs. If the array were moved below this line, it would still be null
	/// here, the HashSet constructor would throw ArgumentNullException, and the type initializer
	/// would fail, making every later access to the class throw TypeInitializationException. The
	/// set holds all 13 rugs, since no two differ only by case.
	/// </summary>
	private static readonly HashSet<string> RugPrefabNameSet = new HashSet<string>(DalbeVelPlugin.RugPrefabNames, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Maps each of the 13 rugs to a label in the pattern "Rug 3x2 (V1)", with "Round Rug" and
	/// "Small Rug" used for the other shapes. No rug appears in ForcedPieceDisplayNames, so among
	/// these tables this is the only source of rug labels. Its keys are exactly the RugPrefabNames
	/// entries. A rug added to the array without a line here would have no label, and TryGetValue
	/// for it would return false.
	/// </summary>
	private static readonly Dictionary<string, string> RugDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Rug_3x2_v1"] = "Rug 3x2 (V1)",
		["Mivorio_Rug_3x2_v2"] = "Rug 3x2 (V2)",
		["Mivorio_Rug_3x2_v3"] = "Rug 3x2 (V3)",
		["Mivorio_Rug_3x2_v4"] = "Rug 3x2 (V4)",
		["Mivorio_Rug_4x2_v1"] = "Rug 4x2 (V1)",
		["Mivorio_Rug_4x2_v2"] = "Rug 4x2 (V2)",
		["Mivorio_Rug_4x2_v3"] = "Rug 4x2 (V3)",
		["Mivorio_Rug_Circle_v1"] = "Round Rug (V1)",
		["Mivorio_Rug_Circle_v2"] = "Round Rug (V2)",
		["Mivorio_Rug_Small_v1"] = "Small Rug (V1)",
		["Mivorio_Rug_Small_v2"] = "Small Rug (V2)",
		["Mivorio_Rug_Small_v3"] = "Small Rug (V3)",
		["Mivorio_Rug_Small_v4"] = "Small Rug (V4)"
	};

	/// <summary>
	/// Holds "moltenHammerList", which lacks the Mivorio_ prefix, plus the tree, log, Tocon and
	/// palm variants. Their Sappling counterparts are in MivorioCatNature.
	/// </summary>
	private static readonly HashSet<string> NonBuildableMivorioPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"moltenHammerList", "Mivorio_Swamp_Tree_1", "Mivorio_Swamp_Tree_1_Log", "Mivorio_Swamp_Tree_1_Log_Half", "Mivorio_Swamp_Tree_1_Tocon", "Mivorio_Willow_Tree_1", "Mivorio_Willow_Tree_1_Log", "Mivorio_Willow_Tree_1_Log_Half", "Mivorio_Willow_Tree_1_Tocon", "Mivorio_Palm_1",
		"Mivorio_Palm_2", "Mivorio_Palm_3", "Mivorio_Palm_4", "Mivorio_Palm_5", "Mivorio_Palm_6", "Mivorio_Palm_Tocon_1", "Mivorio_Palm_Tocon_2", "Mivorio_Palm_Tocon_3", "Mivorio_Palm_Tocon_4", "Mivorio_Palm_Tocon_5",
		"Mivorio_Palm_Tocon_6", "Mivorio_Palm_Log", "Mivorio_Palm_Log_Half", "Mivorio_Dead_Tree", "Mivorio_Dead_Tree_Log", "Mivorio_Dead_Tree_Log_Half", "Mivorio_Dead_Tree_Tocon", "Mivorio_Sakura_Tree", "Mivorio_Sakura_Tree_Log", "Mivorio_Sakura_Tree_Log_Half",
		"Mivorio_Sakura_Tree_Tocon", "Mivorio_Willow_Tree_2", "Mivorio_Willow_Tree_Log_2", "Mivorio_Willow_Tree_Log_Half_2", "Mivorio_Willow_Tree_Tocon_2"
	};

	/// <summary>
	/// Only the stone arch, which is also in HeavyBuildPrefabNames, RecuperacionPrefabNames and
	/// MivorioCatBuilding.
	/// </summary>
	private static readonly HashSet<string> ExactMeshColliderPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Stone_Arch_1"
	};

	/// <summary>
	/// Holds ten rope pieces: Mivorio_Rope_1 to 4, both 26 variants, both Short_26 variants and
	/// both Short variants. Every member is also in MivorioCatBuilding and FurniturePrefabNames,
	/// costs "LeatherScraps:4" and has a Feasts override in PieceTuningOverrides.
	/// Rope26VisualOffsetByPrefab covers seven of them and Rope26FixedEndpoints six. The clutter,
	/// hanging wall, tethered, horizontal and vertical ropes are not members, and the set shares no
	/// name with ExactMeshColliderPrefabNames, so the two mesh-collider sets never list the same
	/// piece.
	/// </summary>
	private static readonly HashSet<string> RopeMeshColliderPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Rope_1", "Mivorio_Rope_2", "Mivorio_Rope_3", "Mivorio_Rope_4", "Mivorio_Rope_26_v1", "Mivorio_Rope_26_v2", "Mivorio_Rope_Short_26_v1", "Mivorio_Rope_Short_26_v2", "Mivorio_Rope_Short_v1", "Mivorio_Rope_Short_v2"
	};

	/// <summary>
	/// All offsets are along y only. Mivorio_Rope_2, Mivorio_Rope_4 and Mivorio_Rope_Short_v2 have
	/// no entry.
	/// </summary>
	private static readonly Dictionary<string, Vector3> Rope26VisualOffsetByPrefab = new Dictionary<string, Vector3>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Rope_Short_v1"] = new Vector3(0f, 0.9f, 0f),
		["Mivorio_Rope_Short_26_v2"] = new Vector3(0f, -0.9f, 0f),
		["Mivorio_Rope_Short_26_v1"] = new Vector3(0f, -0.8f, 0f),
		["Mivorio_Rope_26_v2"] = new Vector3(0f, -0.1f, 0f),
		["Mivorio_Rope_26_v1"] = new Vector3(0f, -0.7f, 0f),
		["Mivorio_Rope_1"] = new Vector3(0f, 0.1f, 0f),
		["Mivorio_Rope_3"] = new Vector3(0f, -0.1f, 0f)
	};

	/// <summary>
	/// Only Mivorio_Rope_26_v1 has an inset, 0.1.
	/// </summary>
	private static readonly Dictionary<string, float> Rope26SnapInsetByPrefab = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Rope_26_v1"] = 0.1f
	};

	/// <summary>
	/// Keyed case-insensitively like the other rope tables but declared empty, so TryGetValue finds
	/// no rotation for any rope until entries are added; readonly does not prevent Add.
	/// </summary>
	private static readonly Dictionary<string, float> Rope26YRotationByPrefab = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Disjoint from JungleFoliageNoColliderPrefabNames; together the two cover
	/// Mivorio_Jungle_Foliage_1 to _10 once each.
	/// </summary>
	private static readonly HashSet<string> JungleFoliageTrunkOnlyPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Jungle_Foliage_4", "Mivorio_Jungle_Foliage_5", "Mivorio_Jungle_Foliage_6", "Mivorio_Jungle_Foliage_7", "Mivorio_Jungle_Foliage_9", "Mivorio_Jungle_Foliage_10"
	};

	/// <summary>
	/// Holds jungle foliage 1, 2, 3, 5, 6 and 7. It takes three members from
	/// JungleFoliageNoColliderPrefabNames (1 to 3) and three from JungleFoliageTrunkOnlyPrefabNames
	/// (5 to 7), and leaves out 4, 8, 9 and 10. So a ground-fix member can belong to either
	/// collider group, and being in one of those groups does not imply a ground-fix entry. In
	/// JungleFoliagePlayerPushDistanceByPrefab, five of its members have 8 and only foliage 7 has
	/// 4.
	/// </summary>
	private static readonly HashSet<string> JungleFoliageGroundFixPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Jungle_Foliage_1", "Mivorio_Jungle_Foliage_2", "Mivorio_Jungle_Foliage_3", "Mivorio_Jungle_Foliage_5", "Mivorio_Jungle_Foliage_6", "Mivorio_Jungle_Foliage_7"
	};

	/// <summary>
	/// Gives each of the ten jungle foliage prefabs one float: 8 for foliage 1, 2, 3, 5, 6 and 8; 4
	/// for foliage 4, 7 and 10; and 2 for foliage 9, the smallest value. The keys are exactly the
	/// union of JungleFoliageNoColliderPrefabNames and JungleFoliageTrunkOnlyPrefabNames, so every
	/// foliage name has a value, while a lookup for any other prefab, such as a palm sapling, finds
	/// none. For example, "mivorio_jungle_foliage_9" in any casing returns 2.
	/// </summary>
	private static readonly Dictionary<string, float> JungleFoliagePlayerPushDistanceByPrefab = new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Jungle_Foliage_1"] = 8f,
		["Mivorio_Jungle_Foliage_2"] = 8f,
		["Mivorio_Jungle_Foliage_3"] = 8f,
		["Mivorio_Jungle_Foliage_4"] = 4f,
		["Mivorio_Jungle_Foliage_5"] = 8f,
		["Mivorio_Jungle_Foliage_6"] = 8f,
		["Mivorio_Jungle_Foliage_7"] = 4f,
		["Mivorio_Jungle_Foliage_8"] = 8f,
		["Mivorio_Jungle_Foliage_9"] = 2f,
		["Mivorio_Jungle_Foliage_10"] = 4f
	};

	/// <summary>
	/// Holds 31 names. Mivorio_Hanging_Float, Mivorio_Rope_Horizontal, Mivorio_Rope_Vertical,
	/// Mivorio_Timber_Knee, Mivorio_DragonHead and Mivorio_WoodPole_WhitRope also have
	/// PieceTuningOverrides entries.
	/// </summary>
	private static readonly string[] NaturalSupportPrefabNames = new string[31]
	{
		"Mivorio_BoxWithRope_1", "Mivorio_BoxWithRope_2", "Mivorio_BoxWithRope_3", "Mivorio_Coffin_Broken", "Mivorio_Clutter_1", "Mivorio_Clutter_2", "Mivorio_Clutter_3", "Mivorio_Iron_Bell", "Mivorio_Hanging_Float", "Mivorio_Rope_Horizontal",
		"Mivorio_Rope_Vertical", "Mivorio_Timber_Knee", "Mivorio_DragonHead", "Mivorio_WoodPole_WhitRope", "Mivorio_Wooden_Cage_Big", "Mivorio_Wooden_Cage_Medium", "Mivorio_Wooden_Cage_Small", "Mivorio_Bench_Ornate", "Mivorio_DvergrCrate", "Mivorio_FeedingTrough",
		"Mivorio_HayBale_Detailed", "Mivorio_HayBale_Simple", "Mivorio_Chair_Nouveau", "Mivorio_FryingPan", "Mivorio_Wooden_Stool", "Mivorio_Tied_Sack_Small", "Mivorio_Tied_Sack_Big", "Mivorio_Chair_Viking", "Mivorio_WheatSack", "Mivorio_Bench_Wood",
		"Mivorio_Bench_Garden"
	};

	/// <summary>
	/// Each value names the prefab that supplies the effects. Despite the field name, a source need
	/// not be a vanilla piece: Mivorio_Skeleton_1 and _2 take theirs from
	/// Mivorio_Skeleton_Prisoner_1, which is itself in this catalogue. The seven clutter keys are
	/// also in ExcludedPrefabNames.
	/// </summary>
	private static readonly Dictionary<string, string> VanillaEffectSourceByPrefab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["clutter_alcoholbottle1_mivorio"] = "crystal_wall_1x1",
		["clutter_alcoholbottleSet_mivorio"] = "crystal_wall_1x1",
		["clutter_potion1_mivorio"] = "crystal_wall_1x1",
		["clutter_potion2_mivorio"] = "crystal_wall_1x1",
		["clutter_potion3_mivorio"] = "crystal_wall_1x1",
		["clutter_potion4_mivorio"] = "crystal_wall_1x1",
		["clutter_potionSet_mivorio"] = "crystal_wall_1x1",
		["Mivorio_Skeleton_1"] = "Mivorio_Skeleton_Prisoner_1",
		["Mivorio_Skeleton_2"] = "Mivorio_Skeleton_Prisoner_1"
	};

	/// <summary>
	/// Holds a single entry, mapping clutter_alcoholbottle1_mivorio to "rug_deer". That key also
	/// maps to "crystal_wall_1x1" in VanillaEffectSourceByPrefab and is listed in
	/// ExcludedPrefabNames, so one prefab gets two different source names from two tables. The
	/// other six potion and bottle clutter keys have an effects source but no entry here, so
	/// TryGetValue returns false for them. The value is returned exactly as written, in lower case.
	/// </summary>
	private static readonly Dictionary<string, string> DestroyedVisualSourceByPrefab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["clutter_alcoholbottle1_mivorio"] = "rug_deer"
	};

	/// <summary>
	/// Each value is a comma-separated list of Item:Count pairs. For example,
	/// "Wood:6,Resin:2,LeatherScraps:4,Bronze:1,Feathers:1" for Mivorio_Wooden_Shelf is five pairs
	/// totalling 14 items. Entries use indexer assignment, so a key written twice, even in another
	/// casing, keeps its last value instead of throwing. Every stone-only cost belongs to a
	/// HeavyBuildPrefabNames member, and every member of that set except Mivorio_Stone_Fence, at
	/// "Stone:6,Wood:2", is stone-only. Of the 22 MivorioCatNature names, only the ten foliage
	/// prefabs and the stalagmite have a cost; the eleven saplings have none.
	/// </summary>
	private static readonly Dictionary<string, string> RequirementsByPrefab = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Jungle_Foliage_1"] = "Wood:1",
		["Mivorio_Jungle_Foliage_2"] = "Wood:1",
		["Mivorio_Jungle_Foliage_3"] = "Wood:1",
		["Mivorio_Jungle_Foliage_4"] = "Wood:1",
		["Mivorio_Jungle_Foliage_5"] = "Wood:1",
		["Mivorio_Jungle_Foliage_6"] = "Wood:1",
		["Mivorio_Jungle_Foliage_7"] = "Wood:1",
		["Mivorio_Jungle_Foliage_8"] = "Wood:1",
		["Mivorio_Jungle_Foliage_9"] = "Wood:1",
		["Mivorio_Jungle_Foliage_10"] = "Wood:1",
		["Mivorio_WheatSack"] = "BarleyFlour:50",
		["Mivorio_Wooden_ShortCrate"] = "Wood:10,LeatherScraps:4",
		["Mivorio_Table_Feasting"] = "Wood:5,RoundLog:5",
		["Mivorio_Sofa_Victorian_Left"] = "Wood:5,JuteRed:6,FineWood:3",
		["Mivorio_Sofa_Victorian_Right"] = "Wood:5,JuteRed:6,FineWood:3",
		["Mivorio_Bench_Ornate"] = "Wood:5",
		["Mivorio_Table_Nouveau"] = "FineWood:5",
		["Mivorio_Chair_Nouveau"] = "FineWood:5",
		["Mivorio_WoodenBucket_1"] = "Wood:3,Iron:2",
		["Mivorio_FeedingTrough"] = "Wood:4",
		["Mivorio_BookAndQuill"] = "Wood:2",
		["Mivorio_Chair_Viking"] = "Wood:5",
		["Mivorio_Wardrobe_1"] = "FineWood:10,BronzeNails:4",
		["Mivorio_FryingPan"] = "Iron:3",
		["Mivorio_Wooden_Ladles"] = "Wood:2",
		["Mivorio_Wooden_Stool"] = "Wood:4,LeatherScraps:1",
		["Mivorio_BreweryBarrel"] = "Wood:4,Iron:2",
		["Mivorio_Medieval_Wheel"] = "Wood:4,Iron:2",
		["Mivorio_WoodenBucket_2"] = "Wood:3,LeatherScraps:1",
		["Mivorio_Table_Wooden"] = "Wood:5,BronzeNails:2",
		["Mivorio_Bench_Wood"] = "Wood:3,BronzeNails:1",
		["Mivorio_Bench_Garden"] = "Wood:5,IronNails:4",
		["Mivorio_MedievalBottle"] = "Crystal:2,Wood:1",
		["Mivorio_Wardrobe_2"] = "Wood:10,IronNails:4",
		["Mivorio_HayBale_Detailed"] = "Flax:50",
		["Mivorio_HayBale_Simple"] = "Flax:50",
		["Mivorio_HildirSofa_Left"] = "Wood:5,Raspberry:4,Blueberries:1",
		["Mivorio_HildirSofa_Right"] = "Wood:5,Raspberry:4,Blueberries:1",
		["Mivorio_Table_Hildir"] = "FineWood:6",
		["Mivorio_DvergrCrate"] = "Wood:5",
		["Mivorio_Table_Center"] = "RoundLog:5",
		["Mivorio_Table_Medieval"] = "Wood:5,LinenThread:4",
		["Mivorio_Table_Round"] = "Wood:5,LinenThread:4",
		["Mivorio_OwlStatue_Bronze"] = "Bronze:4",
		["Mivorio_Stone_Throne"] = "Stone:6",
		["Mivorio_Stone_Altar"] = "Stone:6",
		["Mivorio_StalagmiteFormation"] = "Stone:20",
		[DalbeVelPlugin.OccultPillarRoundAPrefabName] = "Stone:8",
		[DalbeVelPlugin.OccultPillarRoundBPrefabName] = "Stone:8",
		[DalbeVelPlugin.OccultPillarSquareAPrefabName] = "Stone:8",
		[DalbeVelPlugin.OccultPillarSquareBPrefabName] = "Stone:8",
		["Mivorio_Stone_Tombs_1"] = "Stone:4",
		["Mivorio_Stone_Tombs_2"] = "Stone:4",
		["Mivorio_Statue_Guardian"] = "Stone:12",
		["Mivorio_Skeleton_Prisoner_1"] = "BoneFragments:10,Iron:2",
		["Mivorio_Skeleton_Prisoner_2"] = "BoneFragments:10,Iron:3",
		["Mivorio_Skeleton_Prisoner_3"] = "BoneFragments:10,Iron:2",
		["Mivorio_Coffin_Broken"] = "Wood:5",
		["Mivorio_Web_Horizontal"] = "Resin:1",
		["Mivorio_Web_Vertical"] = "Resin:1",
		["Mivorio_Web_Tunnel"] = "Resin:1",
		["Mivorio_WoodenCross"] = "Wood:5,LeatherScraps:2",
		["Mivorio_CrystalUnorevia"] = "Wood:5,FreezeGland:4",
		["Mivorio_WoodenBoxes"] = "Wood:10",
		["Mivorio_Clutter_1"] = "Wood:10",
		["Mivorio_Clutter_2"] = "Wood:10",
		["Mivorio_Clutter_3"] = "Wood:10",
		["Mivorio_BoxWithRope_1"] = "Wood:10,LeatherScraps:4",
		["Mivorio_BoxWithRope_2"] = "Wood:10,LeatherScraps:4",
		["Mivorio_BoxWithRope_3"] = "Wood:10,LeatherScraps:4",
		["Mivorio_Clutter_Rope_1"] = "LeatherScraps:4",
		["Mivorio_Clutter_Rope_2"] = "LeatherScraps:4",
		["Mivorio_Rope_26_v1"] = "LeatherScraps:4",
		["Mivorio_Rope_26_v2"] = "LeatherScraps:4",
		["Mivorio_Rope_Short_26_v1"] = "LeatherScraps:4",
		["Mivorio_Rope_Short_26_v2"] = "LeatherScraps:4",
		["Mivorio_Rope_Short_v1"] = "LeatherScraps:4",
		["Mivorio_Rope_Short_v2"] = "LeatherScraps:4",
		["Mivorio_Rope_1"] = "LeatherScraps:4",
		["Mivorio_Rope_2"] = "LeatherScraps:4",
		["Mivorio_Rope_3"] = "LeatherScraps:4",
		["Mivorio_Rope_4"] = "LeatherScraps:4",
		["Mivorio_HangingRope_Wall_1"] = "RoundLog:1",
		["Mivorio_WoodPole_WhitRope"] = "RoundLog:1",
		["Mivorio_Hanging_FishingNet"] = "RoundLog:1,LeatherScraps:4",
		["Mivorio_Hanging_Float"] = "RoundLog:1,LeatherScraps:4",
		["Mivorio_HangingRope_Float"] = "RoundLog:1,LeatherScraps:4",
		["Mivorio_HangingRope_Wall_2"] = "RoundLog:1,LeatherScraps:4",
		["Mivorio_HangingRope_Wall_3"] = "RoundLog:1,LeatherScraps:4",
		["Mivorio_Rope_Horizontal"] = "LeatherScraps:4",
		["Mivorio_Rope_Vertical"] = "LeatherScraps:4",
		["Mivorio_Tethered_Chain"] = "Wood:1,Iron:5",
		["Mivorio_Tethered_Rope_1"] = "Wood:2,LeatherScraps:4",
		["Mivorio_Tethered_Rope_2"] = "RoundLog:2,LeatherScraps:4",
		["Mivorio_Tied_Sack_Small"] = "LinenThread:10,LeatherScraps:4",
		["Mivorio_Tied_Sack_Big"] = "LinenThread:20,LeatherScraps:8",
		["Mivorio_Timber_Knee"] = "Wood:2",
		["Mivorio_DragonHead"] = "FineWood:10",
		["Mivorio_Wooden_Dresser"] = "FineWood:6,IronNails:2",
		["Mivorio_ShipCannon"] = "Wood:10,Iron:6",
		["Mivorio_Catel_1"] = "Wood:1,Coal:1",
		["Mivorio_Catel_2"] = "Wood:1,Coal:1",
		["Mivorio_Catel_3"] = "Wood:1,Coal:1",
		["Mivorio_Catel_4"] = "Wood:1,Coal:1",
		["Mivorio_Catel_5"] = "Wood:1,Coal:1",
		["Mivorio_Catel_6"] = "Wood:1,Coal:1",
		["Mivorio_Painting_Meadows"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Painting_BlackForest"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Painting_Swamp"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Painting_Mountain"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Painting_Plains"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Painting_Mistland"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Painting_Ashland"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Painting_Ocean"] = "Wood:6,Resin:5,FineWood:2",
		["Mivorio_Iron_Bell"] = "Iron:5",
		["Mivorio_Wooden_Cage_Small"] = "Wood:2",
		["Mivorio_Wooden_Cage_Medium"] = "Wood:4",
		["Mivorio_Wooden_Cage_Big"] = "Wood:6",
		["Mivorio_Net_Fence_1"] = "Wood:4,LeatherScraps:6",
		["Mivorio_Net_Fence_2"] = "Wood:2,LeatherScraps:3",
		["Mivorio_Window_3x1"] = "Wood:2,Crystal:2",
		["Mivorio_Window_2x1"] = "Wood:1,Crystal:1",
		["Mivorio_Window_2x2_v1"] = "Wood:2,Crystal:2",
		["Mivorio_Window_2x2_v2"] = "Wood:2,Crystal:2",
		["Mivorio_Window_2x2_v3"] = "Wood:2,Crystal:2",
		["Mivorio_Window_2x2_v4"] = "Wood:2,Crystal:2",
		["Mivorio_Window_3x2_v1"] = "Wood:3,Crystal:3",
		["Mivorio_Window_3x2_v2"] = "Wood:3,Crystal:3",
		["Mivorio_Window_3x2_v3"] = "Wood:3,Crystal:3",
		["Mivorio_Window_3x2_v4"] = "Wood:3,Crystal:3",
		["Mivorio_Window_4x1"] = "Wood:3,Crystal:3",
		["Mivorio_Window_4x2_v1"] = "Wood:4,Crystal:4",
		["Mivorio_Window_4x2_v2"] = "Wood:4,Crystal:4",
		["Mivorio_Window_4x2_v3"] = "Wood:4,Crystal:4",
		["Mivorio_Window_4x2_v4"] = "Wood:4,Crystal:4",
		["Mivorio_Stone_Fence"] = "Stone:6,Wood:2",
		["Mivorio_Pot_Big_1"] = "Wood:1,Stone:1",
		["Mivorio_Pot_Big_2"] = "Wood:1,Stone:1",
		["Mivorio_Pot_1"] = "Wood:1,Stone:1",
		["Mivorio_Pot_2"] = "Wood:1,Stone:1",
		["Mivorio_Pot_3"] = "Wood:1,Stone:1",
		["Mivorio_Pot_4"] = "Wood:1,Stone:1",
		["Mivorio_Pot_Big_3"] = "Wood:1,Stone:1",
		["Mivorio_Pot_Big_4"] = "Wood:1,Stone:1",
		["Mivorio_Pot_Big_5"] = "Wood:1,Stone:1",
		["Mivorio_Rug_3x2_v1"] = "Wood:1",
		["Mivorio_Rug_3x2_v2"] = "Wood:1",
		["Mivorio_Rug_3x2_v3"] = "Wood:1",
		["Mivorio_Rug_3x2_v4"] = "Wood:1",
		["Mivorio_Rug_4x2_v1"] = "Wood:1",
		["Mivorio_Rug_4x2_v2"] = "Wood:1",
		["Mivorio_Rug_4x2_v3"] = "Wood:1",
		["Mivorio_Rug_Circle_v1"] = "Wood:1",
		["Mivorio_Rug_Circle_v2"] = "Wood:1",
		["Mivorio_Rug_Small_v1"] = "Wood:1",
		["Mivorio_Rug_Small_v2"] = "Wood:1",
		["Mivorio_Rug_Small_v3"] = "Wood:1",
		["Mivorio_Rug_Small_v4"] = "Wood:1",
		["Mivorio_Gnome_Red"] = "Wood:2,Resin:4,Raspberry:1",
		["Mivorio_Gnome_Green"] = "Wood:2,Resin:4,Blueberries:1",
		["Mivorio_Books_1"] = "Wood:1,LeatherScraps:4",
		["Mivorio_Books_2"] = "Wood:1,LeatherScraps:4",
		["Mivorio_Books_3"] = "Wood:1,LeatherScraps:4",
		["Mivorio_Books_4"] = "Wood:1,LeatherScraps:4",
		["Mivorio_Books_5"] = "Wood:1,LeatherScraps:4",
		["Mivorio_OpenBook"] = "DeerHide:2",
		["Mivorio_Scroll_1"] = "DeerHide:2",
		["Mivorio_Scroll_2"] = "DeerHide:2",
		["Mivorio_Scroll_3"] = "DeerHide:2",
		["Mivorio_Scroll_4"] = "DeerHide:2",
		["Mivorio_Wooden_BookShelf"] = "Wood:10,LeatherScraps:10",
		["Mivorio_Wooden_Shelf"] = "Wood:6,Resin:2,LeatherScraps:4,Bronze:1,Feathers:1",
		["Mivorio_Wooden_Ornate_BookCase"] = "Wood:5,IronNails:4",
		["Mivorio_Chandelier_Iron"] = "Iron:4,Resin:10",
		["Mivorio_Chandelier_Bronze"] = "Bronze:4,Resin:10",
		["Mivorio_Vase"] = "Wood:1",
		["Mivorio_Fishing_Tramp"] = "Wood:1,LeatherScraps:2",
		["Mivorio_Alcohol_BoxSet"] = "Wood:2,Crystal:6",
		["Mivorio_Alcohol"] = "Crystal:1",
		["Mivorio_Alcohol_Whiskey"] = "Crystal:1",
		["Mivorio_Alcohol_Bourbon"] = "Crystal:1",
		["Mivorio_Alcohol_CuresAll"] = "Crystal:1",
		["Mivorio_Alcohol_Cherry_Brandy"] = "Crystal:1",
		["Mivorio_Cage_1"] = "Iron:5",
		["Mivorio_Cage_2"] = "Iron:5",
		["Mivorio_Skeleton_1"] = "BoneFragments:10",
		["Mivorio_Skeleton_2"] = "BoneFragments:10",
		["Mivorio_Coffin_1"] = "Wood:10",
		["Mivorio_Coffin_2"] = "Wood:10",
		["Mivorio_Cross_1"] = "Stone:4",
		["Mivorio_Cross_2"] = "Stone:4",
		["Mivorio_Graves_1"] = "Stone:4",
		["Mivorio_Graves_2"] = "Stone:4",
		["Mivorio_Statue_Death"] = "Stone:10",
		["Mivorio_Statue_Dwarven_1"] = "Stone:6",
		["Mivorio_Statue_Dwarven_2"] = "Stone:7",
		["Mivorio_Statue_Dwarven_3"] = "Stone:10",
		["Mivorio_Statue_Wolf_Left"] = "Stone:25",
		["Mivorio_Statue_Wolf_Right"] = "Stone:25",
		["Mivorio_Stone_Arch_1"] = "Stone:6",
		["Mivorio_Stone_Floor"] = "Stone:10",
		["Mivorio_Stone_Wall"] = "Stone:10",
		["Mivorio_Stone_Wall_Head"] = "Stone:10"
	};

	/// <summary>
	/// Holds the frying pan and the bronze owl statue, whose costs, "Iron:3" and "Bronze:4",
	/// consist only of items in MetalConstructionMaterials. Together with the two cages and the
	/// bell in RandomDestroySfxPrefabNames, they make up all five RequirementsByPrefab entries in
	/// which every item is a metal. The two sets share no name. Pieces with mixed costs, such as
	/// the chandeliers' "Iron:4,Resin:10" or the tethered chain's "Wood:1,Iron:5", are in neither
	/// set.
	/// </summary>
	private static readonly HashSet<string> AdditionalMetalBlockedDestroySoundPrefabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_FryingPan", "Mivorio_OwlStatue_Bronze"
	};

	/// <summary>
	/// Holds the two iron cages and the iron bell. Each costs exactly "Iron:5", and all three
	/// appear in _customOrderHeavy. The cages are also in MivorioCatDungeon and
	/// RecuperacionPrefabNames and carry the labels "Hanging Iron Cage" and "Grounded Iron Cage".
	/// The bell has a Feasts override in PieceTuningOverrides and is listed in
	/// NaturalSupportPrefabNames. The set is disjoint from
	/// AdditionalMetalBlockedDestroySoundPrefabs, so no prefab is in both destroy-sound sets.
	/// </summary>
	private static readonly HashSet<string> RandomDestroySfxPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Mivorio_Cage_1", "Mivorio_Cage_2", "Mivorio_Iron_Bell"
	};

	/// <summary>
	/// Unlike its neighbours, its members are not prefab names from these tables but the two names
	/// sfx_metal_blocked and sfx_metal_blocked_overlay; the second is the first plus "_overlay".
	/// Matching ignores case, so "SFX_Metal_Blocked" is a member, but matching is on the whole
	/// string, so a name with any extra prefix or suffix is not. The first name also echoes
	/// AdditionalMetalBlockedDestroySoundPrefabs, though the two sets hold different kinds of name
	/// and share no entry.
	/// </summary>
	private static readonly HashSet<string> RandomOrDestroySfxNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"sfx_metal_blocked", "sfx_metal_blocked_overlay"
	};

	/// <summary>
	/// Constructor arguments are positional: the third is the category and the fourth a piece
	/// prefab name. The pot entries show this by passing null for the category and
	/// "piece_workbench" in fourth place. All rope, net, window and hanging entries, and
	/// Mivorio_Iron_Bell, use Feasts. Only Mivorio_StalagmiteFormation uses BuildingWorkbench, and
	/// only Mivorio_WoodPole_WhitRope sets both a category and "piece_workbench".
	/// </summary>
	private static readonly Dictionary<string, DalbeVelPlugin.PieceTuningOverride> PieceTuningOverrides = new Dictionary<string, DalbeVelPlugin.PieceTuningOverride>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_WoodPole_WhitRope"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts, "piece_workbench", null),
		["Mivorio_DragonHead"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Timber_Knee"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_3"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_4"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_26_v1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_26_v2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_Short_26_v1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_Short_26_v2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_Short_v1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_Short_v2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Hanging_FishingNet"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Hanging_Float"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_Vertical"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Rope_Horizontal"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Tethered_Chain"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Tethered_Rope_1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Tethered_Rope_2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_StalagmiteFormation"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.BuildingWorkbench),
		["Mivorio_Iron_Bell"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Net_Fence_1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Net_Fence_2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_3x1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_2x1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_2x2_v1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_2x2_v2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_2x2_v3"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_2x2_v4"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_3x2_v1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_3x2_v2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_3x2_v3"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_3x2_v4"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_4x1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_4x2_v1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_4x2_v2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_4x2_v3"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Window_4x2_v4"] = new DalbeVelPlugin.PieceTuningOverride(null, null, Piece.PieceCategory.Feasts),
		["Mivorio_Pot_Big_1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_Big_2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_1"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_2"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_3"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_4"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_Big_3"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_Big_4"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench"),
		["Mivorio_Pot_Big_5"] = new DalbeVelPlugin.PieceTuningOverride(null, null, null, "piece_workbench")
	};

	/// <summary>
	/// Holds 21 item names: the bronze, copper, flametal, iron, silver, black metal and tin
	/// families with their ores and scraps, plus nails, Chain and MechanicalSpring. Of these, only
	/// Iron, Bronze, BronzeNails and IronNails occur in RequirementsByPrefab. Membership is tested
	/// per item token, so in "Wood:3,Iron:2" only Iron is a member, and in "Iron:4,Resin:10" only
	/// Iron again. The entries must equal the cost tokens apart from case, so "iron" matches but a
	/// longer token containing it would not.
	/// </summary>
	private static readonly HashSet<string> MetalConstructionMaterials = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Bronze", "BronzeNails", "Chain", "Copper", "CopperOre", "CopperScrap", "CopperScrap2", "Flametal", "FlametalNew", "FlametalOre", "Iron", "IronNails", "IronOre", "MechanicalSpring", "ScrapIron", "Silver", "SilverOre", "BlackMetal", "BlackMetalScrap", "Tin", "TinOre"
	};

	/// <summary>
	/// Holds three item names. Only Stone occurs in RequirementsByPrefab, where it ranges from 1
	/// for each pot to 25 for each wolf statue. The only costs that combine it with another item
	/// are the pots' "Wood:1,Stone:1" and the stone fence's "Stone:6,Wood:2"; every other cost
	/// containing Stone lists nothing else. BlackMarble and Grausten match only a cost token with
	/// those exact letters, in any case, and no cost in these tables uses them.
	/// </summary>
	private static readonly HashSet<string> StoneConstructionMaterials = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"Stone", "BlackMarble", "Grausten"
	};

	/// <summary>
	/// Lists the 15 windows in the same order as RequirementsByPrefab, PieceTuningOverrides and
	/// VentanasDisplayNames, with 3x1 before 2x1. MivorioCatBuilding and _customOrderBuilding
	/// instead start at 2x1 and place 3x1 after the 2x2 variants. The explicit size 15 has to match
	/// the initializer count for the code to compile. Costs scale with size: 2x1 needs
	/// "Wood:1,Crystal:1", 3x1 and each 2x2 need two of each, each 3x2 and the 4x1 need three, and
	/// each 4x2 needs four. Every window has a Feasts override.
	/// </summary>
	private static readonly string[] VentanasPrefabNames = new string[15]
	{
		"Mivorio_Window_3x1", "Mivorio_Window_2x1", "Mivorio_Window_2x2_v1", "Mivorio_Window_2x2_v2", "Mivorio_Window_2x2_v3", "Mivorio_Window_2x2_v4", "Mivorio_Window_3x2_v1", "Mivorio_Window_3x2_v2", "Mivorio_Window_3x2_v3", "Mivorio_Window_3x2_v4",
		"Mivorio_Window_4x1", "Mivorio_Window_4x2_v1", "Mivorio_Window_4x2_v2", "Mivorio_Window_4x2_v3", "Mivorio_Window_4x2_v4"
	};

	/// <summary>
	/// Made from VentanasPrefabNames so that membership tests ignore case and need no scan of the
	/// array. Like RugPrefabNameSet, it depends on the written order: the array above is
	/// initialized first. Moving the array below this line would pass null to the constructor and
	/// fail type initialization. Duplicates in the array, including ones that differ only in case,
	/// would collapse here, so the set's Count could drop below 15 while the array still reports
	/// 15.
	/// </summary>
	private static readonly HashSet<string> VentanasPrefabNameSet = new HashSet<string>(DalbeVelPlugin.VentanasPrefabNames, StringComparer.OrdinalIgnoreCase);

	/// <summary>
	/// Maps the 15 windows to labels of the form "Medieval Window 2x2 (V1)". The three single-row
	/// sizes, 2x1, 3x1 and 4x1, have one prefab each and carry no variant suffix, while 2x2, 3x2
	/// and 4x2 each run from V1 to V4. No window appears in ForcedPieceDisplayNames, so among these
	/// tables this one alone gives window labels. Its keys are exactly the names in
	/// VentanasPrefabNames, so the array, the set and this dictionary must be edited together.
	/// </summary>
	private static readonly Dictionary<string, string> VentanasDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Window_3x1"] = "Medieval Window 3x1",
		["Mivorio_Window_2x1"] = "Medieval Window 2x1",
		["Mivorio_Window_2x2_v1"] = "Medieval Window 2x2 (V1)",
		["Mivorio_Window_2x2_v2"] = "Medieval Window 2x2 (V2)",
		["Mivorio_Window_2x2_v3"] = "Medieval Window 2x2 (V3)",
		["Mivorio_Window_2x2_v4"] = "Medieval Window 2x2 (V4)",
		["Mivorio_Window_3x2_v1"] = "Medieval Window 3x2 (V1)",
		["Mivorio_Window_3x2_v2"] = "Medieval Window 3x2 (V2)",
		["Mivorio_Window_3x2_v3"] = "Medieval Window 3x2 (V3)",
		["Mivorio_Window_3x2_v4"] = "Medieval Window 3x2 (V4)",
		["Mivorio_Window_4x1"] = "Medieval Window 4x1",
		["Mivorio_Window_4x2_v1"] = "Medieval Window 4x2 (V1)",
		["Mivorio_Window_4x2_v2"] = "Medieval Window 4x2 (V2)",
		["Mivorio_Window_4x2_v3"] = "Medieval Window 4x2 (V3)",
		["Mivorio_Window_4x2_v4"] = "Medieval Window 4x2 (V4)"
	};

	/// <summary>
	/// Fixed start and end points for six ropes, given as (x, y, z) pairs. The long 26 ropes end
	/// about 3.9 to 4 along z from their start, and the short ones about 2.0. Mivorio_Rope_1 to
	/// Mivorio_Rope_4 have no entry.
	/// </summary>
	private static readonly Dictionary<string, (Vector3 start, Vector3 end)> Rope26FixedEndpoints = new Dictionary<string, (Vector3, Vector3)>(StringComparer.OrdinalIgnoreCase)
	{
		// Example: this rope runs from y -0.708 down to y -2.851 while z goes from 0.007 to 3.904,
		// a drop of about 2.14 over 3.9. Mivorio_Rope_Short_v1 below is almost level: y 0.904 to
		// 0.881 over about 2.0 along z.
		["Mivorio_Rope_26_v1"] = (new Vector3(0.016f, -0.708f, 0.007f), new Vector3(-0.007f, -2.851f, 3.904f)),
		["Mivorio_Rope_26_v2"] = (new Vector3(-0.037f, -0.243f, 0.027f), new Vector3(0.036f, -2.139f, 3.961f)),
		["Mivorio_Rope_Short_26_v1"] = (new Vector3(-0.018f, -0.787f, -0.013f), new Vector3(-0.016f, -2.014f, 2.022f)),
		["Mivorio_Rope_Short_26_v2"] = (new Vector3(-0.017f, -0.96f, 0.012f), new Vector3(0.078f, -2.179f, 2.062f)),
		["Mivorio_Rope_Short_v1"] = (new Vector3(0.014f, 0.904f, -0.012f), new Vector3(0.002f, 0.881f, 2.005f)),
		["Mivorio_Rope_Short_v2"] = (new Vector3(-0.014f, -0.114f, 0.014f), new Vector3(0.007f, -0.109f, 2.004f))
	};

	/// <summary>
	/// Unlike the other tables, it is keyed by int, starts empty and uses default integer equality,
	/// so it holds nothing until entries are added at runtime. Being static, its contents are
	/// shared by every instance of the plugin class and stay for as long as the program runs unless
	/// they are removed. readonly keeps the dictionary object fixed but not its contents, and
	/// Dictionary itself gives no locking if it is written from more than one thread.
	/// </summary>
	private static readonly Dictionary<int, Vector3> _ventanasGlassTargetScale = new Dictionary<int, Vector3>();

	/// <summary>
	/// The lower-case "skeleton_puppet3_mivorio" is also in ExcludedPrefabNames; the rest are
	/// Mivorio_ pieces.
	/// </summary>
	private static readonly HashSet<string> NoAutoFragmentPrefabNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
	{
		"skeleton_puppet3_mivorio", "Mivorio_Skeleton_Prisoner_1", "Mivorio_Skeleton_Prisoner_2", "Mivorio_Skeleton_Prisoner_3", "Mivorio_Stone_Tombs_1", "Mivorio_Stone_Tombs_2", "Mivorio_CrystalUnorevia", "Mivorio_Tethered_Chain"
	};

	/// <summary>
	/// Maps prefab names to fixed labels, returned exactly as written. The six Mivorio_Catel labels
	/// are in Spanish and the rest are in English. A few labels differ from their key:
	/// Mivorio_Painting_Ocean becomes "Painting: Deep North", Mivorio_Fishing_Tramp becomes
	/// "Fishing Trap", and three tree saplings drop the word Sappling, as in "Swamp Tree". Rugs,
	/// windows, jungle foliage and the palm, dead and sakura saplings have no entry. A repeated
	/// key, even in another casing, silently replaces the earlier line instead of throwing.
	/// </summary>
	private static readonly Dictionary<string, string> ForcedPieceDisplayNames = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
	{
		["Mivorio_Catel_1"] = "Cartel de Aviso",
		["Mivorio_Catel_2"] = "Cartel de Cuidado Con los Draugh",
		["Mivorio_Catel_3"] = "Cartel de Recompensa por informacion",
		["Mivorio_Catel_4"] = "Cartel de Cuidado con los Javalies",
		["Mivorio_Catel_5"] = "Cartel de Se Necesitan",
		["Mivorio_Catel_6"] = "Cartel de Cuidado con el Troll!",
		["Mivorio_Statue_Guardian"] = "Statue Guardian",
		["Mivorio_Stone_Fence"] = "Stone Fence",
		["Mivorio_Stone_Altar"] = "Stone Altar",
		["Mivorio_Stone_Throne"] = "Stone Throne",
		[DalbeVelPlugin.OccultPillarRoundAPrefabName] = "Stone Pillar Round Detail",
		[DalbeVelPlugin.OccultPillarRoundBPrefabName] = "Stone Pillar Round Simple",
		[DalbeVelPlugin.OccultPillarSquareAPrefabName] = "Stone Pillar Square Detail",
		[DalbeVelPlugin.OccultPillarSquareBPrefabName] = "Stone Pillar Square Simple",
		["Mivorio_Stone_Tombs_1"] = "Stone Tombs 1",
		["Mivorio_Stone_Tombs_2"] = "Stone Tombs 2",
		["Mivorio_Coffin_Broken"] = "Wooden Coffin Broken",
		["Mivorio_Skeleton_Prisoner_1"] = "Prisoner Skeleton 1",
		["Mivorio_Skeleton_Prisoner_2"] = "Prisoner Skeleton 2",
		["Mivorio_Skeleton_Prisoner_3"] = "Prisoner Skeleton 3",
		["Mivorio_ShipCannon"] = "Cannon",
		["Mivorio_BoxWithRope_1"] = "Rope-Bound Crates 1",
		["Mivorio_BoxWithRope_2"] = "Rope-Bound Crates 2",
		["Mivorio_BoxWithRope_3"] = "Rope-Bound Crates 3",
		["Mivorio_Clutter_1"] = "Covered Crates 1",
		["Mivorio_Clutter_2"] = "Covered Crates 2",
		["Mivorio_Clutter_3"] = "Covered Crates 3",
		["Mivorio_Web_Horizontal"] = "Horizontal Web",
		["Mivorio_Web_Vertical"] = "Vertical Web",
		["Mivorio_Web_Tunnel"] = "Tunnel Web",
		["Mivorio_WoodenBoxes"] = "Wooden Boxes",
		["Mivorio_WoodenCross"] = "Wooden Cross",
		["Mivorio_Pot_Big_1"] = "Potted Big 1",
		["Mivorio_Pot_Big_2"] = "Potted Big 2",
		["Mivorio_Pot_1"] = "Potted 1",
		["Mivorio_Pot_2"] = "Potted 2",
		["Mivorio_Pot_3"] = "Potted 3",
		["Mivorio_Pot_4"] = "Potted 4",
		["Mivorio_Pot_Big_3"] = "Potted Big 3",
		["Mivorio_Pot_Big_4"] = "Potted Big 4",
		["Mivorio_Pot_Big_5"] = "Potted Big 5",
		["Mivorio_Wooden_Cage_Small"] = "Animal Cage Small",
		["Mivorio_Wooden_Cage_Medium"] = "Animal Cage Medium",
		["Mivorio_Wooden_Cage_Big"] = "Animal Cage Big",
		["Mivorio_Table_Feasting"] = "Feasting Table",
		["Mivorio_Table_Medieval"] = "Medieval Table",
		["Mivorio_Table_Round"] = "Medieval Round Table",
		["Mivorio_Table_Center"] = "Wooden Center Table",
		["Mivorio_Table_Wooden"] = "Wooden Table",
		["Mivorio_Table_Hildir"] = "Hildir Table",
		["Mivorio_Table_Nouveau"] = "Nouveau Table",
		["Mivorio_Chair_Nouveau"] = "Nouveau Chair",
		["Mivorio_Chair_Viking"] = "Viking Chair",
		["Mivorio_Wooden_Stool"] = "Old Wooden Stool",
		["Mivorio_Bench_Ornate"] = "Ornate Bench",
		["Mivorio_Bench_Wood"] = "Wood Bench",
		["Mivorio_Bench_Garden"] = "Garden Bench",
		["Mivorio_Sofa_Victorian_Left"] = "Victorian Sofa (Left)",
		["Mivorio_Sofa_Victorian_Right"] = "Victorian Sofa (Right)",
		["Mivorio_HildirSofa_Left"] = "Hildir Sofa (Left)",
		["Mivorio_HildirSofa_Right"] = "Hildir Sofa (Right)",
		["Mivorio_Wardrobe_1"] = "Fine Wardrobe",
		["Mivorio_Wardrobe_2"] = "Antique Wardrobe",
		["Mivorio_Wooden_Dresser"] = "Wooden Dresser",
		["Mivorio_DvergrCrate"] = "Dvergr Crate",
		["Mivorio_Wooden_ShortCrate"] = "Short Crate",
		["Mivorio_BreweryBarrel"] = "Brewery Barrel",
		["Mivorio_WheatSack"] = "Wheat Sack",
		["Mivorio_BookAndQuill"] = "Book And Quill",
		["Mivorio_FryingPan"] = "Frying Pan",
		["Mivorio_Wooden_Ladles"] = "Wooden Ladles",
		["Mivorio_WoodenBucket_1"] = "Wooden Bucket 1",
		["Mivorio_WoodenBucket_2"] = "Wooden Bucket 2",
		["Mivorio_MedievalBottle"] = "Medieval Bottle",
		["Mivorio_FeedingTrough"] = "Feeding Trough",
		["Mivorio_HayBale_Detailed"] = "HayBale Detailed",
		["Mivorio_HayBale_Simple"] = "HayBale Simple",
		["Mivorio_Tied_Sack_Small"] = "Tied Sack Small",
		["Mivorio_Tied_Sack_Big"] = "Tied Sack Big",
		["Mivorio_Clutter_Rope_1"] = "Clutter Rope 1",
		["Mivorio_Clutter_Rope_2"] = "Clutter Rope 2",
		["Mivorio_HangingRope_Wall_1"] = "Hanging Rope Wall 1",
		["Mivorio_HangingRope_Wall_2"] = "Hanging Rope Wall 2",
		["Mivorio_HangingRope_Wall_3"] = "Hanging Rope Wall 3",
		["Mivorio_HangingRope_Float"] = "Hanging Rope Float",
		["Mivorio_OwlStatue_Bronze"] = "Owl Statue Bronze",
		["Mivorio_CrystalUnorevia"] = "Crystal Unorevia",
		["Mivorio_Medieval_Wheel"] = "Medieval Wheel",
		["Mivorio_Willow_Tree_Sappling_2"] = "Willow Tree 2",
		["Mivorio_Swamp_Tree_1_Sappling"] = "Swamp Tree",
		["Mivorio_Willow_Tree_1_Sappling"] = "Willow Tree 1",
		["Mivorio_Books_1"] = "Books 1",
		["Mivorio_Books_2"] = "Books 2",
		["Mivorio_Books_3"] = "Books 3",
		["Mivorio_Books_4"] = "Books 4",
		["Mivorio_Books_5"] = "Books 5",
		["Mivorio_OpenBook"] = "Open Book",
		["Mivorio_Scroll_1"] = "Scroll 1",
		["Mivorio_Scroll_2"] = "Scroll 2",
		["Mivorio_Scroll_3"] = "Scroll 3",
		["Mivorio_Scroll_4"] = "Scroll 4",
		["Mivorio_Wooden_BookShelf"] = "Wooden BookShelf",
		["Mivorio_Wooden_Shelf"] = "Wooden Shelf",
		["Mivorio_Wooden_Ornate_BookCase"] = "Ornate Wooden Bookcase",
		["Mivorio_Chandelier_Iron"] = "Chandelier Iron",
		["Mivorio_Chandelier_Bronze"] = "Chandelier Bronze",
		["Mivorio_Cage_1"] = "Hanging Iron Cage",
		["Mivorio_Cage_2"] = "Grounded Iron Cage",
		["Mivorio_Skeleton_1"] = "Skeleton 1",
		["Mivorio_Skeleton_2"] = "Skeleton 2",
		["Mivorio_Coffin_1"] = "Wooden Coffin 1",
		["Mivorio_Coffin_2"] = "Wooden Coffin 2",
		["Mivorio_Cross_1"] = "Stone Cross 1",
		["Mivorio_Cross_2"] = "Stone Cross 2",
		["Mivorio_Graves_1"] = "Stone Grave 1",
		["Mivorio_Graves_2"] = "Stone Grave 2",
		["Mivorio_Statue_Death"] = "Statue Death",
		["Mivorio_Statue_Dwarven_1"] = "Statue Dwarven 1",
		["Mivorio_Statue_Dwarven_2"] = "Statue Dwarven 2",
		["Mivorio_Statue_Dwarven_3"] = "Statue Dwarven 3",
		["Mivorio_Statue_Wolf_Left"] = "Statue Wolf Left",
		["Mivorio_Statue_Wolf_Right"] = "Statue Wolf Right",
		["Mivorio_Stone_Arch_1"] = "Stone Arch 1",
		["Mivorio_Stone_Floor"] = "Stone Floor 4x4",
		["Mivorio_Stone_Wall"] = "Stone Wall 4x4",
		["Mivorio_Stone_Wall_Head"] = "Stone Wall Head",
		["Mivorio_Tethered_Chain"] = "Tethered Chain",
		["Mivorio_Tethered_Rope_1"] = "Tethered Rope 1",
		["Mivorio_Tethered_Rope_2"] = "Tethered Rope 2",
		["Mivorio_Painting_Meadows"] = "Painting: Meadows",
		["Mivorio_Painting_BlackForest"] = "Painting: Black Forest",
		["Mivorio_Painting_Swamp"] = "Painting: Swamp",
		["Mivorio_Painting_Mountain"] = "Painting: Mountain",
		["Mivorio_Painting_Plains"] = "Painting: Plains",
		["Mivorio_Painting_Mistland"] = "Painting: Mistlands",
		["Mivorio_Painting_Ashland"] = "Painting: Ashlands",
		["Mivorio_Painting_Ocean"] = "Painting: Deep North",
		["Mivorio_DragonHead"] = "Dragon Head",
		["Mivorio_Timber_Knee"] = "Timber Knee",
		["Mivorio_Vase"] = "Vase",
		["Mivorio_Iron_Bell"] = "Iron Bell",
		["Mivorio_Alcohol_BoxSet"] = "Alcohol Crate Set",
		["Mivorio_Fishing_Tramp"] = "Fishing Trap",
		["Mivorio_Hanging_FishingNet"] = "Hanging Fishing Net"
	};

	/// <summary>
	/// Fixes an order for 36 names. The prisoner skeletons, broken coffin and webs come first, then
	/// the crates, boxes, hay and sacks, then the wooden cages, fishing trap, trough, cannon and
	/// buckets, and finally the six Catel signs. The declared size 36 must equal the initializer
	/// count. Each of the 36 has both a RequirementsByPrefab cost and a ForcedPieceDisplayNames
	/// label. Position is the only information the array holds, so a membership test against it
	/// means a linear, case-sensitive scan unless the same comparer is passed explicitly.
	/// </summary>
	private static readonly string[] _customOrderMisc = new string[36]
	{
		"Mivorio_Skeleton_Prisoner_1", "Mivorio_Skeleton_Prisoner_2", "Mivorio_Skeleton_Prisoner_3", "Mivorio_Coffin_Broken", "Mivorio_Web_Horizontal", "Mivorio_Web_Vertical", "Mivorio_Web_Tunnel", "Mivorio_Clutter_1", "Mivorio_Clutter_2", "Mivorio_Clutter_3",
		"Mivorio_DvergrCrate", "Mivorio_BoxWithRope_1", "Mivorio_BoxWithRope_2", "Mivorio_BoxWithRope_3", "Mivorio_Wooden_ShortCrate", "Mivorio_WoodenCross", "Mivorio_WoodenBoxes", "Mivorio_HayBale_Detailed", "Mivorio_HayBale_Simple", "Mivorio_WheatSack",
		"Mivorio_Tied_Sack_Small", "Mivorio_Tied_Sack_Big", "Mivorio_Wooden_Cage_Small", "Mivorio_Wooden_Cage_Medium", "Mivorio_Wooden_Cage_Big", "Mivorio_Fishing_Tramp", "Mivorio_FeedingTrough", "Mivorio_ShipCannon", "Mivorio_WoodenBucket_1", "Mivorio_WoodenBucket_2",
		"Mivorio_Catel_1", "Mivorio_Catel_2", "Mivorio_Catel_3", "Mivorio_Catel_4", "Mivorio_Catel_5", "Mivorio_Catel_6"
	};

	/// <summary>
	/// The first 37 entries are identical in content and order to the first 37 of
	/// MivorioCatBuilding; coffins 1 and 2 follow.
	/// </summary>
	private static readonly string[] _customOrderBuilding = new string[39]
	{
		"Mivorio_Rope_1", "Mivorio_Rope_2", "Mivorio_Rope_3", "Mivorio_Rope_4", "Mivorio_Rope_Short_v1", "Mivorio_Rope_Short_v2", "Mivorio_WoodPole_WhitRope", "Mivorio_Rope_26_v1", "Mivorio_Rope_26_v2", "Mivorio_Rope_Short_26_v1",
		"Mivorio_Rope_Short_26_v2", "Mivorio_Hanging_Float", "Mivorio_Hanging_FishingNet", "Mivorio_Rope_Horizontal", "Mivorio_Rope_Vertical", "Mivorio_Tethered_Chain", "Mivorio_Tethered_Rope_1", "Mivorio_Tethered_Rope_2", "Mivorio_Timber_Knee", "Mivorio_DragonHead",
		"Mivorio_Net_Fence_1", "Mivorio_Net_Fence_2", "Mivorio_Window_2x1", "Mivorio_Window_2x2_v1", "Mivorio_Window_2x2_v2", "Mivorio_Window_2x2_v3", "Mivorio_Window_2x2_v4", "Mivorio_Window_3x1", "Mivorio_Window_3x2_v1", "Mivorio_Window_3x2_v2",
		"Mivorio_Window_3x2_v3", "Mivorio_Window_3x2_v4", "Mivorio_Window_4x1", "Mivorio_Window_4x2_v1", "Mivorio_Window_4x2_v2", "Mivorio_Window_4x2_v3", "Mivorio_Window_4x2_v4", "Mivorio_Coffin_1", "Mivorio_Coffin_2"
	};

	/// <summary>
	/// Includes Mivorio_Iron_Bell, which is not in HeavyBuildPrefabNames and costs Iron:5 rather
	/// than stone.
	/// </summary>
	private static readonly string[] _customOrderHeavy = new string[13]
	{
		"Mivorio_Statue_Guardian", "Mivorio_Stone_Altar", "Mivorio_Stone_Throne", "Mivorio_Iron_Bell", DalbeVelPlugin.OccultPillarRoundAPrefabName, DalbeVelPlugin.OccultPillarRoundBPrefabName, DalbeVelPlugin.OccultPillarSquareAPrefabName, DalbeVelPlugin.OccultPillarSquareBPrefabName, "Mivorio_Stone_Tombs_1", "Mivorio_Stone_Tombs_2",
		"Mivorio_Stone_Fence", "Mivorio_Cage_1", "Mivorio_Cage_2"
	};

	/// <summary>
	/// Holds 72 names covering furniture, paintings, pots, gnomes, rugs, wall ropes, lights and small
	/// props. It omits the bookshelf that MivorioCatFurniture contains.
	/// </summary>
	private static readonly string[] _customOrderFurniture = new string[72]
	{
		"Mivorio_Wardrobe_1", "Mivorio_Wardrobe_2", "Mivorio_Wooden_Dresser", "Mivorio_MedievalBottle", "Mivorio_Wooden_Stool", "Mivorio_Chair_Viking", "Mivorio_Chair_Nouveau", "Mivorio_Bench_Ornate", "Mivorio_Bench_Garden", "Mivorio_Bench_Wood",
		"Mivorio_Table_Round", "Mivorio_Table_Medieval", "Mivorio_Table_Hildir", "Mivorio_Table_Nouveau", "Mivorio_Table_Wooden", "Mivorio_Table_Feasting", "Mivorio_Table_Center", "Mivorio_HildirSofa_Left", "Mivorio_HildirSofa_Right", "Mivorio_Sofa_Victorian_Right",
		"Mivorio_Sofa_Victorian_Left", "Mivorio_Painting_Meadows", "Mivorio_Painting_BlackForest", "Mivorio_Painting_Swamp", "Mivorio_Painting_Mountain", "Mivorio_Painting_Plains", "Mivorio_Painting_Mistland", "Mivorio_Painting_Ashland", "Mivorio_Painting_Ocean", "Mivorio_Pot_Big_1",
		"Mivorio_Pot_Big_2", "Mivorio_Pot_Big_3", "Mivorio_Pot_Big_4", "Mivorio_Pot_Big_5", "Mivorio_Pot_1", "Mivorio_Pot_2", "Mivorio_Pot_3", "Mivorio_Pot_4", "Mivorio_Gnome_Red", "Mivorio_Gnome_Green",
		"Mivorio_Rug_Circle_v1", "Mivorio_Rug_Circle_v2", "Mivorio_Rug_Small_v1", "Mivorio_Rug_Small_v2", "Mivorio_Rug_Small_v3", "Mivorio_Rug_Small_v4", "Mivorio_Rug_3x2_v1", "Mivorio_Rug_3x2_v2", "Mivorio_Rug_3x2_v3", "Mivorio_Rug_3x2_v4",
		"Mivorio_Rug_4x2_v1", "Mivorio_Rug_4x2_v2", "Mivorio_Rug_4x2_v3", "Mivorio_Clutter_Rope_1", "Mivorio_Clutter_Rope_2", "Mivorio_HangingRope_Wall_1", "Mivorio_HangingRope_Float", "Mivorio_HangingRope_Wall_2", "Mivorio_HangingRope_Wall_3", "Mivorio_OwlStatue_Bronze",
		"Mivorio_CrystalUnorevia", "Mivorio_BookAndQuill", "Mivorio_FryingPan", "Mivorio_Wooden_Ladles", "Mivorio_BreweryBarrel", "Mivorio_Medieval_Wheel",
		"Mivorio_Wooden_Ornate_BookCase", "Mivorio_Wooden_Shelf", "Mivorio_Vase", "Mivorio_Alcohol_BoxSet", "Mivorio_Chandelier_Bronze", "Mivorio_Chandelier_Iron"
	};

	/// <summary>
	/// Same names and order as MivorioCatNature.
	/// </summary>
	private static readonly string[] _customOrderNature = new string[22]
	{
		"Mivorio_Swamp_Tree_1_Sappling", "Mivorio_Dead_Tree_Sappling", "Mivorio_Willow_Tree_1_Sappling", "Mivorio_Willow_Tree_Sappling_2", "Mivorio_Sakura_Tree_Sappling", "Mivorio_Palm_Sappling_1", "Mivorio_Palm_Sappling_2", "Mivorio_Palm_Sappling_3", "Mivorio_Palm_sappling_4", "Mivorio_Palm_Sappling_5",
		"Mivorio_Palm_Sappling_6", "Mivorio_Jungle_Foliage_1", "Mivorio_Jungle_Foliage_2", "Mivorio_Jungle_Foliage_3", "Mivorio_Jungle_Foliage_4", "Mivorio_Jungle_Foliage_5", "Mivorio_Jungle_Foliage_6", "Mivorio_Jungle_Foliage_7", "Mivorio_Jungle_Foliage_8", "Mivorio_Jungle_Foliage_9",
		"Mivorio_Jungle_Foliage_10", "Mivorio_StalagmiteFormation"
	};
}
