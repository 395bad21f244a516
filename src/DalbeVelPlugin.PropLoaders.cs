/*
 * Registers decorative build pieces from packaged asset bundles, one loader method per bundle.
 * Each loader loads its bundle into a class field, logs a warning and returns without creating any
 * piece when the result is null. Otherwise it calls CreateRuntimePieceFromBundle once per piece,
 * passing a bundle asset name, a prefab name, display text, a build category, an icon and a final
 * template or piece name. Icons come from LoadPackagedIcon, sometimes with a fallback sprite. The
 * table icon fallbacks depend on call order, because set four and the Hildir group create pieces
 * whose icons later loaders look up by prefab name.
 */
using BepInEx;
using HarmonyLib;
using UnityEngine;
using System;
using BepInEx.Configuration;
using System.Linq;
using Component = UnityEngine.Component;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Creates three Misc web pieces from one bundle. All three icons are resolved into locals
        /// before the first piece is created, one local per web.
        /// </summary>
        private void LoadVanillaWebPrefabs(string pluginDir)
        {
            // The field is assigned before the null check, so a failed load overwrites any bundle
            // already held in the field with null. Every loader below follows this same order.
            _vanillaWebsBundle = LoadPackagedBundle(pluginDir, "MivorioVanillaWebs.aichowebs");
            // A null bundle ends the group here. None of the three webs is created and no icon is
            // loaded, because the icon calls come after this check.
            if (_vanillaWebsBundle == null)
            {
                Logger.LogWarning("Could not load packaged independent web bundle.");
                return;
            }

            // The vanilla web icon is used only when LoadPackagedIcon yields null. It is
            // fetched separately for each of the three icons.
            Sprite horizontalWebIcon = LoadPackagedIcon(pluginDir, "HorizontalWebIcon.png", "HorizontalWebIcon") ?? GetVanillaWebIcon();

            Sprite verticalWebIcon = LoadPackagedIcon(pluginDir, "VerticalWebIcon.png", "VerticalWebIcon") ?? GetVanillaWebIcon();

            Sprite tunnelWebIcon = LoadPackagedIcon(pluginDir, "TunnelWebIcon.png", "TunnelWebIcon") ?? GetVanillaWebIcon();

            // All three webs pass the same final name, "spiderWeb4_mivorio", where other groups
            // pass a decor template name.
            CreateRuntimePieceFromBundle(
                _vanillaWebsBundle,
                "HorizontalWeb_Model",
                "Mivorio_Web_Horizontal",
                "Horizontal Web",
                "A compact horizontal web extracted into an independent model.",
                Piece.PieceCategory.Misc,
                horizontalWebIcon,
                "spiderWeb4_mivorio"
            );
            // The three web calls differ only in asset, prefab, display text and icon. Category
            // and final name are identical across them.
            CreateRuntimePieceFromBundle(
                _vanillaWebsBundle,
                "VerticalWeb_Model",
                "Mivorio_Web_Vertical",
                "Vertical Web",
                "A compact vertical web extracted into an independent model.",
                Piece.PieceCategory.Misc,
                verticalWebIcon,
                "spiderWeb4_mivorio"
            );
            CreateRuntimePieceFromBundle(
                _vanillaWebsBundle,
                "TunnelWeb_Model",
                "Mivorio_Web_Tunnel",
                "Tunnel Web",
                "A compact tunnel-shaped web extracted into an independent model.",
                Piece.PieceCategory.Misc,
                tunnelWebIcon,
                "spiderWeb4_mivorio"
            );
        }

        /// <summary>
        /// Furniture set four creates "Mivorio_Table_Wooden". The Hildir and set five loaders look
        /// up its icon by that name as a fallback, so this group has to be loaded before them for
        /// that fallback to find it.
        /// </summary>
        private void LoadFurnitureSetFourPrefabs(string pluginDir)
        {
            _furnitureSetFourBundle = LoadPackagedBundle(pluginDir, "MivorioFurnitureSetFour.aichofurniture4");
            // Returning here means none of the seven pieces is created, including
            // Mivorio_Table_Wooden. The Hildir and set five fallback chains then have to rely on
            // their second lookup name.
            if (_furnitureSetFourBundle == null)
            {
                Logger.LogWarning("Could not load packaged furniture set four bundle.");
                return;
            }

            // Each call pairs a "_Model" asset with a "Mivorio_" prefab name and an icon named
            // after the asset. For example, WoodenLadles_Model goes with Mivorio_Wooden_Ladles,
            // WoodenLadlesIcon.png and WoodenLadlesIcon. The icon file name and icon name are
            // passed as two separate strings.
            CreateRuntimePieceFromBundle(
                _furnitureSetFourBundle,
                "WoodenLadles_Model",
                "Mivorio_Wooden_Ladles",
                "Wooden Ladles and Spoons",
                "A rack of carved wooden kitchen utensils.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "WoodenLadlesIcon.png", "WoodenLadlesIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _furnitureSetFourBundle,
                "OldWoodenStool_Model",
                "Mivorio_Wooden_Stool",
                "Old Wooden Stool",
                "A worn wooden stool covered by an old cloth.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "OldWoodenStoolIcon.png", "OldWoodenStoolIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The prefab name Mivorio_BreweryBarrel does not follow the WoodenBarrel2 asset stem.
            // Anything that refers to this piece uses the prefab name, not the asset name.
            CreateRuntimePieceFromBundle(
                _furnitureSetFourBundle,
                "WoodenBarrel2_Model",
                "Mivorio_BreweryBarrel",
                "Wooden Barrel",
                "A sturdy wooden barrel fitted with a tap.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "WoodenBarrel2Icon.png", "WoodenBarrel2Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // Mivorio_WoodenBucket_2 keeps the 2 of its asset name, unlike the barrel above, which
            // drops it.
            CreateRuntimePieceFromBundle(
                _furnitureSetFourBundle,
                "WoodenBucket2_Model",
                "Mivorio_WoodenBucket_2",
                "Wooden Bucket 2",
                "A simple wooden bucket with a rope handle.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "WoodenBucket2Icon.png", "WoodenBucket2Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The table and bench icons are loaded into locals before either piece is created.
            // Every other piece in this group loads its icon inline inside the call.
            Sprite tableIcon = LoadPackagedIcon(pluginDir, "WoodenTable2Icon.png", "WoodenTable2Icon");
            Sprite benchIcon = LoadPackagedIcon(pluginDir, "WoodenBench2Icon.png", "WoodenBench2Icon");
            // Mivorio_Table_Wooden is the first name in the table fallback chains of the Hildir
            // and set five loaders, ahead of Mivorio_Table_Feasting. Renaming it here leaves those
            // chains with only their second name to try.
            CreateRuntimePieceFromBundle(
                _furnitureSetFourBundle,
                "WoodenTable2_Model",
                "Mivorio_Table_Wooden",
                "Wooden Table",
                "A sturdy wooden dining table.",
                Piece.PieceCategory.Furniture,
                tableIcon,
                "Mivorio_DecorTemplate_Wood"
            );
            // The bench uses the same category and wood template as the table. Mivorio_Bench_Wood
            // and Mivorio_Bench_Garden below are separate prefab names.
            CreateRuntimePieceFromBundle(
                _furnitureSetFourBundle,
                "WoodenBench2_Model",
                "Mivorio_Bench_Wood",
                "Wooden Bench",
                "A matching wooden dining bench.",
                Piece.PieceCategory.Furniture,
                benchIcon,
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _furnitureSetFourBundle,
                "WoodenParkBench_Model",
                "Mivorio_Bench_Garden",
                "Wooden Park Bench",
                "A long wooden bench with armrests.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "WoodenParkBenchIcon.png", "WoodenParkBenchIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
        }

        /// <summary>
        /// Creates four pillars under BuildingStonecutter with the stone decor template, where the
        /// furniture groups use Furniture and the wood template.
        /// </summary>
        private void LoadOccultPillarPrefabs(string pluginDir)
        {
            _occultPillarsBundle = LoadPackagedBundle(pluginDir, "MivorioOccultPillars.aichopillars");
            if (_occultPillarsBundle == null)
            {
                Logger.LogWarning("Could not load packaged occult pillars bundle.");
                return;
            }

            // The prefab names come from class constants rather than literals, so a change to a
            // constant reaches every use of it. The asset and icon names stay literal here and
            // must be edited by hand to keep matching.
            CreateRuntimePieceFromBundle(
                _occultPillarsBundle,
                "OccultPillarRoundA_Model",
                OccultPillarRoundAPrefabName,
                "Occult Pillar Round 1",
                "A carved round occult stone pillar.",
                Piece.PieceCategory.BuildingStonecutter,
                LoadPackagedIcon(pluginDir, "OccultPillarRoundAIcon.png", "OccultPillarRoundAIcon"),
                "Mivorio_DecorTemplate_Stone"
            );
            CreateRuntimePieceFromBundle(
                _occultPillarsBundle,
                "OccultPillarRoundB_Model",
                OccultPillarRoundBPrefabName,
                "Occult Pillar Round 2",
                "A second round occult stone pillar variant.",
                Piece.PieceCategory.BuildingStonecutter,
                LoadPackagedIcon(pluginDir, "OccultPillarRoundBIcon.png", "OccultPillarRoundBIcon"),
                "Mivorio_DecorTemplate_Stone"
            );
            CreateRuntimePieceFromBundle(
                _occultPillarsBundle,
                "OccultPillarSquareA_Model",
                OccultPillarSquareAPrefabName,
                "Occult Pillar Square 1",
                "A carved square occult stone pillar.",
                Piece.PieceCategory.BuildingStonecutter,
                LoadPackagedIcon(pluginDir, "OccultPillarSquareAIcon.png", "OccultPillarSquareAIcon"),
                "Mivorio_DecorTemplate_Stone"
            );
            CreateRuntimePieceFromBundle(
                _occultPillarsBundle,
                "OccultPillarSquareB_Model",
                OccultPillarSquareBPrefabName,
                "Occult Pillar Square 2",
                "A second square occult stone pillar variant.",
                Piece.PieceCategory.BuildingStonecutter,
                LoadPackagedIcon(pluginDir, "OccultPillarSquareBIcon.png", "OccultPillarSquareBIcon"),
                "Mivorio_DecorTemplate_Stone"
            );
        }

        private void LoadMedievalPropsPrefabs(string pluginDir)
        {
            _medievalPropsBundle = LoadPackagedBundle(pluginDir, "MivorioMedievalProps.aichomedievalprops");
            if (_medievalPropsBundle == null)
            {
                Logger.LogWarning("Could not load packaged medieval props bundle.");
                return;
            }

            // This group creates a single Furniture piece with the wood template, so a missing
            // bundle costs only this bottle.
            CreateRuntimePieceFromBundle(
                _medievalPropsBundle,
                "MedievalBottle_Model",
                "Mivorio_MedievalBottle",
                "Medieval Glass Bottle",
                "A glass container protected by a medieval frame.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "MedievalBottleIcon.png", "MedievalBottleIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
        }

        /// <summary>
        /// The three covered-crate pieces and the rope-bound crates share "Mivorio_DvergrCrate" as
        /// their final argument, not the wood decor template.
        /// </summary>
        private void LoadMedievalPropsClutterPrefabs(string pluginDir)
        {
            _medievalPropsClutterBundle = LoadPackagedBundle(pluginDir, "MivorioMedievalPropsClutter.aichomedievalpropsclutter");
            if (_medievalPropsClutterBundle == null)
            {
                Logger.LogWarning("Could not load packaged medieval props clutter bundle.");
                return;
            }

            // Asset Clutter_N_Model maps to prefab Mivorio_Clutter_N and icon Clutter_NIcon.png
            // for N from 1 to 3. These names stay distinct from the rope set's
            // Mivorio_Clutter_Rope_N prefabs.
            CreateRuntimePieceFromBundle(
                _medievalPropsClutterBundle,
                "Clutter_1_Model",
                "Mivorio_Clutter_1",
                "Covered Crates 1",
                "A crate and fermenter kept hidden under a weathered cloth cover.",
                Piece.PieceCategory.Misc,
                LoadPackagedIcon(pluginDir, "Clutter_1Icon.png", "Clutter_1Icon"),
                "Mivorio_DvergrCrate"
            );
            CreateRuntimePieceFromBundle(
                _medievalPropsClutterBundle,
                "Clutter_2_Model",
                "Mivorio_Clutter_2",
                "Covered Crates 2",
                "A stack of crates and a fermenter kept hidden under a weathered cloth cover.",
                Piece.PieceCategory.Misc,
                LoadPackagedIcon(pluginDir, "Clutter_2Icon.png", "Clutter_2Icon"),
                "Mivorio_DvergrCrate"
            );
            CreateRuntimePieceFromBundle(
                _medievalPropsClutterBundle,
                "Clutter_3_Model",
                "Mivorio_Clutter_3",
                "Covered Crates 3",
                "A pile of crates and fermenters kept hidden under a weathered cloth cover.",
                Piece.PieceCategory.Misc,
                LoadPackagedIcon(pluginDir, "Clutter_3Icon.png", "Clutter_3Icon"),
                "Mivorio_DvergrCrate"
            );
        }

        private void LoadBoxWithRopePrefabs(string pluginDir)
        {
            _boxWithRopeBundle = LoadPackagedBundle(pluginDir, "MivorioBoxWithRope.aichoboxwithrope");
            if (_boxWithRopeBundle == null)
            {
                Logger.LogWarning("Could not load packaged box with rope bundle.");
                return;
            }

            // The three crates share one description, category and final name. Only the number in
            // the asset, prefab, display and icon names tells them apart.
            CreateRuntimePieceFromBundle(
                _boxWithRopeBundle,
                "BoxWithRope_1_Model",
                "Mivorio_BoxWithRope_1",
                "Rope-Bound Crates 1",
                "A wooden crate bound with rope.",
                Piece.PieceCategory.Misc,
                LoadPackagedIcon(pluginDir, "BoxWithRope_1Icon.png", "BoxWithRope_1Icon"),
                "Mivorio_DvergrCrate"
            );
            CreateRuntimePieceFromBundle(
                _boxWithRopeBundle,
                "BoxWithRope_2_Model",
                "Mivorio_BoxWithRope_2",
                "Rope-Bound Crates 2",
                "A wooden crate bound with rope.",
                Piece.PieceCategory.Misc,
                LoadPackagedIcon(pluginDir, "BoxWithRope_2Icon.png", "BoxWithRope_2Icon"),
                "Mivorio_DvergrCrate"
            );
            CreateRuntimePieceFromBundle(
                _boxWithRopeBundle,
                "BoxWithRope_3_Model",
                "Mivorio_BoxWithRope_3",
                "Rope-Bound Crates 3",
                "A wooden crate bound with rope.",
                Piece.PieceCategory.Misc,
                LoadPackagedIcon(pluginDir, "BoxWithRope_3Icon.png", "BoxWithRope_3Icon"),
                "Mivorio_DvergrCrate"
            );
        }

        /// <summary>
        /// This group creates "Mivorio_HangingRope_Wall_1". The fishing props group continues that
        /// numbering with _2 and _3, so renumbering here has to be matched there.
        /// </summary>
        private void LoadRopeSetPrefabs(string pluginDir)
        {
            _ropeSetBundle = LoadPackagedBundle(pluginDir, "MivorioRopeSet.aichoropeset");
            if (_ropeSetBundle == null)
            {
                Logger.LogWarning("Could not load packaged rope set bundle.");
                return;
            }

            // Every rope set piece is Furniture with the wood decor template, unlike the Misc
            // crates that are also bound with rope.
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "Clutter_Rope_1_Model",
                "Mivorio_Clutter_Rope_1",
                "Coiled Rope 1",
                "A coil of rope left in a pile.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Clutter_Rope_1Icon.png", "Clutter_Rope_1Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "Clutter_Rope_2_Model",
                "Mivorio_Clutter_Rope_2",
                "Coiled Rope 2",
                "A coil of rope left in a pile.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Clutter_Rope_2Icon.png", "Clutter_Rope_2Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The asset and icon names carry no number, while the prefab name ends in _1. A lookup
            // by prefab name therefore needs the suffix even though the bundle asset lacks it.
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "HangingRope_Wall_Model",
                "Mivorio_HangingRope_Wall_1",
                "Hanging Rope",
                "A length of rope hung from a wall peg.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "HangingRope_WallIcon.png", "HangingRope_WallIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // Mivorio_Rope_1 to _4 share the Mivorio_Rope_ stem with the ropes 26 and fishing
            // groups. Each full prefab name still differs, for example Mivorio_Rope_1 versus
            // Mivorio_Rope_Short_v1 and Mivorio_Rope_Horizontal.
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "Rope_1_Model",
                "Mivorio_Rope_1",
                "Rope 1",
                "A length of rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Rope_1Icon.png", "Rope_1Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "Rope_2_Model",
                "Mivorio_Rope_2",
                "Rope 2",
                "A length of rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Rope_2Icon.png", "Rope_2Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "Rope_3_Model",
                "Mivorio_Rope_3",
                "Rope 3",
                "A length of rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Rope_3Icon.png", "Rope_3Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "Rope_4_Model",
                "Mivorio_Rope_4",
                "Rope 4",
                "A length of rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Rope_4Icon.png", "Rope_4Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // WoodPole_WhitRope appears in the asset, prefab and icon names as written. The three
            // spellings must stay identical to one another and to the packaged files.
            CreateRuntimePieceFromBundle(
                _ropeSetBundle,
                "WoodPole_WhitRope_Model",
                "Mivorio_WoodPole_WhitRope",
                "Roped Wood Pole",
                "A wooden pole with rope wrapped around it.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "WoodPole_WhitRopeIcon.png", "WoodPole_WhitRopeIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
        }

        /// <summary>
        /// Builds six rope pieces in a loop over two parallel arrays instead of one call per piece.
        /// The asset and icon names are derived from each prefab name.
        /// </summary>
        private void LoadRopes26Prefabs(string pluginDir)
        {
            _ropes26Bundle = LoadPackagedBundle(pluginDir, "MivorioRopes26.aichoropes26");
            if (_ropes26Bundle == null)
            {
                Logger.LogWarning("Could not load packaged ropes 26 bundle.");
                return;
            }

            // prefabNames and displayNames are read at the same index, so they must keep the same
            // order. displayNames also needs at least as many entries as prefabNames; if it is
            // shorter, the loop throws IndexOutOfRangeException after the earlier pieces have
            // already been created.
            string[] prefabNames = new string[]
            {
                "Mivorio_Rope_26_v1",
                "Mivorio_Rope_26_v2",
                "Mivorio_Rope_Short_26_v1",
                "Mivorio_Rope_Short_26_v2",
                "Mivorio_Rope_Short_v1",
                "Mivorio_Rope_Short_v2"
            };
            string[] displayNames = new string[]
            {
                "Rope 26 v1",
                "Rope 26 v2",
                "Short Rope 26 v1",
                "Short Rope 26 v2",
                "Short Rope v1",
                "Short Rope v2"
            };

            for (int i = 0; i < prefabNames.Length; i++)
            {
                // Strips the "Mivorio_" part by replacing the "Mivorio_Rope_" prefix with "Rope_".
                // For example, "Mivorio_Rope_Short_26_v2" becomes "Rope_Short_26_v2" and
                // "Mivorio_Rope_26_v1" becomes "Rope_26_v1". The ordinal comparison is
                // case-sensitive and ignores culture. A name without the prefix is used unchanged.
                string bundleAssetBase = prefabNames[i].StartsWith("Mivorio_Rope_", StringComparison.Ordinal)
                    ? "Rope_" + prefabNames[i].Substring("Mivorio_Rope_".Length)
                    : prefabNames[i];
                // Take i = 4: prefab Mivorio_Rope_Short_v1 gives the base Rope_Short_v1. That
                // yields asset Rope_Short_v1_Model, icon file Rope_Short_v1.png and icon name
                // Rope_Short_v1. Unlike the other groups, these icon names carry no Icon suffix,
                // and every piece shares one description.
                CreateRuntimePieceFromBundle(
                    _ropes26Bundle,
                    bundleAssetBase + "_Model",
                    prefabNames[i],
                    displayNames[i],
                    "A decorative length of rope.",
                    Piece.PieceCategory.Furniture,
                    LoadPackagedIcon(pluginDir, bundleAssetBase + ".png", bundleAssetBase),
                    "Mivorio_DecorTemplate_Wood"
                );
            }
        }

        /// <summary>
        /// Two prefab names here, "Mivorio_HangingRope_Wall_2" and "_3", continue the numbering of
        /// the rope set's "Mivorio_HangingRope_Wall_1". Their asset names end in _1 and _2, so
        /// prefab and asset numbers differ by one.
        /// </summary>
        private void LoadFishingPropsPrefabs(string pluginDir)
        {
            _fishingPropsBundle = LoadPackagedBundle(pluginDir, "MivorioFishingProps.aichofishingprops");
            if (_fishingPropsBundle == null)
            {
                Logger.LogWarning("Could not load packaged fishing props bundle.");
                return;
            }

            // FishinNetIcon.png and FishinNetIcon are used exactly as written. This icon does not
            // follow the asset stem, while the other fishing pieces form their icon names by
            // appending Icon to it.
            CreateRuntimePieceFromBundle(
                _fishingPropsBundle,
                "mivorio_fishing_net_hanging_Model",
                "Mivorio_Hanging_FishingNet",
                "Hanging Fishing Net",
                "A net bag hung with a catch tucked inside.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "FishinNetIcon.png", "FishinNetIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _fishingPropsBundle,
                "mivorio_float_hanging_Model",
                "Mivorio_Hanging_Float",
                "Hanging Fishing Float",
                "A wooden fishing float bound with rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "mivorio_float_hangingIcon.png", "mivorio_float_hangingIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The prefab name "Mivorio_HangingRope_Float" does not follow the "Mivorio_Hanging_"
            // pattern of the float above. Anything that looks this piece up must use the name
            // exactly as written.
            CreateRuntimePieceFromBundle(
                _fishingPropsBundle,
                "mivorio_float_wall_Model",
                "Mivorio_HangingRope_Float",
                "Wall Fishing Float",
                "A wooden fishing float mounted on the wall.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "mivorio_float_wallIcon.png", "mivorio_float_wallIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // Numbering shifts between names: asset mivorio_hangingrope_wall_1_Model becomes
            // prefab Mivorio_HangingRope_Wall_2, and its icon keeps the asset's _1.
            CreateRuntimePieceFromBundle(
                _fishingPropsBundle,
                "mivorio_hangingrope_wall_1_Model",
                "Mivorio_HangingRope_Wall_2",
                "Coiled Wall Rope 1",
                "A rope coiled and hung from a wall peg.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "mivorio_hangingrope_wall_1Icon.png", "mivorio_hangingrope_wall_1Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _fishingPropsBundle,
                "mivorio_hangingrope_wall_2_Model",
                "Mivorio_HangingRope_Wall_3",
                "Coiled Wall Rope 2",
                "A rope coiled and hung from a wall peg.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "mivorio_hangingrope_wall_2Icon.png", "mivorio_hangingrope_wall_2Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The horizontal and vertical ropes share a description, category and template, so
            // only their names tell them apart.
            CreateRuntimePieceFromBundle(
                _fishingPropsBundle,
                "mivorio_rope_horizontal_Model",
                "Mivorio_Rope_Horizontal",
                "Horizontal Rope",
                "A length of rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "mivorio_rope_horizontalIcon.png", "mivorio_rope_horizontalIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _fishingPropsBundle,
                "mivorio_rope_vertical_Model",
                "Mivorio_Rope_Vertical",
                "Vertical Rope",
                "A length of rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "mivorio_rope_verticalIcon.png", "mivorio_rope_verticalIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
        }

        /// <summary>
        /// Several model asset names in this group are lower case with a "mivorio_" prefix, while
        /// their icon names drop it. Each pair must match the bundle and icon files as written.
        /// </summary>
        private void LoadWoodBuildsPrefabs(string pluginDir)
        {
            _woodBuildsBundle = LoadPackagedBundle(pluginDir, "MivorioWoodBuilds.aichowoodbuilds");
            if (_woodBuildsBundle == null)
            {
                Logger.LogWarning("Could not load packaged wood builds bundle.");
                return;
            }

            // The prefab capitalises the asset stem, and the icon drops the mivorio_ prefix. For
            // example: mivorio_tethered_chain_Model, Mivorio_Tethered_Chain,
            // Tethered_ChainIcon.png.
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "mivorio_tethered_chain_Model",
                "Mivorio_Tethered_Chain",
                "Tethered Chain",
                "A chain tethered to a wooden peg.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Tethered_ChainIcon.png", "Tethered_ChainIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "mivorio_tethered_rope_1_Model",
                "Mivorio_Tethered_Rope_1",
                "Tethered Rope 1",
                "A rope tethered between two wooden pegs.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Tethered_Rope_1Icon.png", "Tethered_Rope_1Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "mivorio_tethered_rope_2_Model",
                "Mivorio_Tethered_Rope_2",
                "Tethered Rope 2",
                "A rope tethered between two wooden pegs.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Tethered_Rope_2Icon.png", "Tethered_Rope_2Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The small sack's asset and icon carry no size word, but its prefab name adds _Small
            // to pair with Mivorio_Tied_Sack_Big below.
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "mivorio_tied_sack_Model",
                "Mivorio_Tied_Sack_Small",
                "Tied Sack",
                "A cloth sack tied shut with rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Tied_SackIcon.png", "Tied_SackIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "mivorio_tied_sack_big_Model",
                "Mivorio_Tied_Sack_Big",
                "Large Tied Sack",
                "A large cloth sack tied shut with rope.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Tied_Sack_BigIcon.png", "Tied_Sack_BigIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The _2 in the asset and icon names is dropped from the prefab name
            // Mivorio_Timber_Knee.
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "Timber_Knee_2_Model",
                "Mivorio_Timber_Knee",
                "Timber Knee",
                "A carved wooden support bracket.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Timber_Knee_2Icon.png", "Timber_Knee_2Icon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "Wood_DragonHead_Model",
                "Mivorio_DragonHead",
                "Wooden Dragon Head",
                "A carved wooden dragon head ornament.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "Wood_DragonHeadIcon.png", "Wood_DragonHeadIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // rueda_medieval_Model and RuedaMedievalIcon are used as written. The prefab name
            // Mivorio_Medieval_Wheel shares neither spelling, so each must be kept in step with
            // the file it names.
            CreateRuntimePieceFromBundle(
                _woodBuildsBundle,
                "rueda_medieval_Model",
                "Mivorio_Medieval_Wheel",
                "Medieval Wheel",
                "A wooden wagon wheel.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "RuedaMedievalIcon.png", "RuedaMedievalIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
        }

        /// <summary>
        /// The only piece here passes "Mivorio_Wardrobe_1" as its final argument instead of a decor
        /// template.
        /// </summary>
        private void LoadNewProps0189Prefabs(string pluginDir)
        {
            _newProps0189Bundle = LoadPackagedBundle(pluginDir, "MivorioNewProps0189.aichonewprops0189");
            if (_newProps0189Bundle == null)
            {
                Logger.LogWarning("Could not load packaged new props 0189 bundle.");
                return;
            }

            // A null bundle returns before this call, so neither the wardrobe nor its icon is
            // loaded in that case.
            CreateRuntimePieceFromBundle(
                _newProps0189Bundle,
                "AntiqueWardrobe_Model",
                "Mivorio_Wardrobe_2",
                "Antique Wooden Wardrobe",
                "A tall antique wardrobe made from aged wood.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "AntiqueWardrobeIcon.png", "AntiqueWardrobeIcon"),
                "Mivorio_Wardrobe_1"
            );
        }

        private void LoadNewProps0191Prefabs(string pluginDir)
        {
            _newProps0191Bundle = LoadPackagedBundle(pluginDir, "MivorioNewProps0191.aichonewprops0191");
            if (_newProps0191Bundle == null)
            {
                Logger.LogWarning("Could not load packaged new props 0191 bundle.");
                return;
            }

            // The display names number the bales 1 and 2, while their prefab names use Detailed
            // and Simple instead.
            CreateRuntimePieceFromBundle(
                _newProps0191Bundle,
                "HayBaleDetailed_Model",
                "Mivorio_HayBale_Detailed",
                "Hay Bale 1",
                "A tightly bound rectangular bale of dried hay.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "HayBaleDetailedIcon.png", "HayBaleDetailedIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _newProps0191Bundle,
                "HayBaleSimple_Model",
                "Mivorio_HayBale_Simple",
                "Hay Bale 2",
                "A compact bale of dried hay tied for storage.",
                Piece.PieceCategory.Furniture,
                LoadPackagedIcon(pluginDir, "HayBaleSimpleIcon.png", "HayBaleSimpleIcon"),
                "Mivorio_DecorTemplate_Wood"
            );
            // The cross is Misc and passes piece_table as its final argument, while the two hay
            // bales above are Furniture with the wood decor template.
            CreateRuntimePieceFromBundle(
                _newProps0191Bundle,
                "WoodenCross_Model",
                "Mivorio_WoodenCross",
                "Wooden Cross",
                "A rustic wooden cross bound with rope.",
                Piece.PieceCategory.Misc,
                LoadPackagedIcon(pluginDir, "WoodenCrossIcon.png", "WoodenCrossIcon"),
                "piece_table"
            );
        }

        /// <summary>
        /// Creates three Hildir pieces and configures each one right after its creation. The
        /// fallback icons are found by looking up pieces by prefab name before any of the three
        /// pieces here exists.
        /// </summary>
        private void LoadHildirFurniturePrefabs(string pluginDir)
        {
            _hildirFurnitureBundle = LoadPackagedBundle(pluginDir, "MivorioHildirFurniture.aichohildir");
            if (_hildirFurnitureBundle == null)
            {
                Logger.LogWarning("Could not load packaged Hildir furniture bundle.");
                return;
            }

            // "Mivorio_Sofa_Victorian_Left" is not created by any loader in this file. Its icon is
            // looked up by name and serves as the shared fallback for both sofas.
            Sprite hildirSofaFallbackIcon = FindLoadedPieceIcon("Mivorio_Sofa_Victorian_Left");
            // Tries Mivorio_Table_Wooden first. The Mivorio_Table_Feasting lookup runs only when
            // the first one yields null. The result is passed to LoadRuntimeIcon as the Hildir
            // table's fallback.
            Sprite hildirTableFallbackIcon = FindLoadedPieceIcon("Mivorio_Table_Wooden") ?? FindLoadedPieceIcon("Mivorio_Table_Feasting");
            // LoadRuntimeIcon takes the fallback as an argument, unlike LoadPackagedIcon, which
            // is combined with ?? above.
            Sprite hildirSofaLeftIcon = LoadRuntimeIcon(pluginDir, "HildirSofaLeftIcon.png", "HildirSofaLeftIcon", hildirSofaFallbackIcon);
            // Both sofas get the same fallback sprite. Only their icon file and icon name differ.
            Sprite hildirSofaRightIcon = LoadRuntimeIcon(pluginDir, "HildirSofaRightIcon.png", "HildirSofaRightIcon", hildirSofaFallbackIcon);
            Sprite hildirTableIcon = LoadRuntimeIcon(pluginDir, "HildirTableIcon.png", "HildirTableIcon", hildirTableFallbackIcon);

            CreateRuntimePieceFromBundle(
                _hildirFurnitureBundle,
                "HildirSofaLeft_Model",
                "Mivorio_HildirSofa_Left",
                "Hildir Sofa Left",
                "A comfortable divan from Hildir's camp.",
                Piece.PieceCategory.Furniture,
                hildirSofaLeftIcon,
                "Mivorio_DecorTemplate_Wood"
            );
            // Each configure call follows the create call for the same prefab and repeats its
            // display name, adding the bundle's _Visual name. Across the three calls, the first
            // flag is true only for the right sofa and the second flag is false only for the
            // table.
            ConfigurePackagedHildirPiece(
                "Mivorio_HildirSofa_Left",
                "HildirSofaLeft_Visual",
                "Hildir Sofa Left",
                false,
                true
            );
            CreateRuntimePieceFromBundle(
                _hildirFurnitureBundle,
                "HildirSofaRight_Model",
                "Mivorio_HildirSofa_Right",
                "Hildir Sofa Right",
                "A mirrored comfortable divan from Hildir's camp.",
                Piece.PieceCategory.Furniture,
                hildirSofaRightIcon,
                "Mivorio_DecorTemplate_Wood"
            );
            ConfigurePackagedHildirPiece(
                "Mivorio_HildirSofa_Right",
                "HildirSofaRight_Visual",
                "Hildir Sofa Right",
                true,
                true
            );
            CreateRuntimePieceFromBundle(
                _hildirFurnitureBundle,
                "HildirTable_Model",
                "Mivorio_Table_Hildir",
                "Hildir Table",
                "A finely made wooden table from Hildir's camp.",
                Piece.PieceCategory.Furniture,
                hildirTableIcon,
                "Mivorio_DecorTemplate_Wood"
            );
            // The Hildir table is configured after creation like the sofas. Its prefab name,
            // Mivorio_Table_Hildir, is the first name the set five loader looks up for its
            // medieval table fallback.
            ConfigurePackagedHildirPiece(
                "Mivorio_Table_Hildir",
                "HildirTable_Visual",
                "Hildir Table",
                false,
                false
            );
        }

        /// <summary>
        /// Builds two tables whose fallback icons come from pieces created by earlier groups. Both
        /// icons are resolved before either table is created.
        /// </summary>
        private void LoadFurnitureSetFivePrefabs(string pluginDir)
        {
            _furnitureSetFiveBundle = LoadPackagedBundle(pluginDir, "MivorioFurnitureSetFive.aichofurniture5");
            if (_furnitureSetFiveBundle == null)
            {
                Logger.LogWarning("Could not load packaged furniture set five bundle.");
                return;
            }

            // This is the same two-name chain as in the Hildir group: Mivorio_Table_Wooden, then
            // Mivorio_Table_Feasting only when the first lookup yields null.
            Sprite tableFallbackIcon = FindLoadedPieceIcon("Mivorio_Table_Wooden") ?? FindLoadedPieceIcon("Mivorio_Table_Feasting");
            // Prefers the Hildir table's icon. When that lookup yields null, the medieval table
            // falls back to the very sprite the center table uses, so both tables can end up with
            // the same fallback.
            Sprite hildirStyleFallbackIcon = FindLoadedPieceIcon("Mivorio_Table_Hildir") ?? tableFallbackIcon;
            // The center table goes straight to the wood table chain and never consults the Hildir
            // table. Only the medieval table below uses the Hildir-first chain.
            Sprite centerTableIcon = LoadRuntimeIcon(pluginDir, "WoodenCenterTableIcon.png", "WoodenCenterTableIcon", tableFallbackIcon);
            Sprite medievalTableIcon = LoadRuntimeIcon(pluginDir, "MedievalTableIcon.png", "MedievalTableIcon", hildirStyleFallbackIcon);

            CreateRuntimePieceFromBundle(
                _furnitureSetFiveBundle,
                "WoodenCenterTable_Model",
                "Mivorio_Table_Center",
                "Wooden Center Table",
                "A low carved wooden table for a comfortable hall.",
                Piece.PieceCategory.Furniture,
                centerTableIcon,
                "Mivorio_DecorTemplate_Wood"
            );
            CreateRuntimePieceFromBundle(
                _furnitureSetFiveBundle,
                "MedievalTable_Model",
                "Mivorio_Table_Medieval",
                "Medieval Table",
                "A sturdy medieval table covered with a weathered cloth.",
                Piece.PieceCategory.Furniture,
                medievalTableIcon,
                "Mivorio_DecorTemplate_Wood"
            );
        }
    }
}
