/*
 * Loads several packaged asset bundles and turns named models inside them into buildable pieces
 * through CreateRuntimePieceFromBundle. Each piece gets a display name, a description, a category,
 * an icon and a decor template name. Each loader stores its bundle in a field and returns after a
 * warning if that bundle is null, so none of its pieces are created.
 * ConfigureNatureGroundOnlyPlacement and ConfigureRugs then change placement and collision
 * settings on prefabs they look up by name, first among loaded prefabs and then through
 * FindZNetPrefab. Both do nothing when _enabled is false, and ConfigureRugs also needs
 * ZNetScene.instance and takes several settings from the game's rug_deer prefab.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Builds every piece in the Recuperacion bundle in a fixed order. Each call passes the
        /// model asset name, the prefab name to create, the display name, the description, the
        /// category, the icon and the template name. Books, scrolls, the vase, the bottles, the
        /// fish trap and the shelves go to Misc with the wood template. Cages, skeletons and
        /// coffins go to Crafting, with the cages on the iron template. Crosses, graves, statues,
        /// the arch, the floor and the walls go to Building with the stone template.
        /// </summary>
        private void LoadRecuperacionPrefabs(string pluginDir)
        {
            // The bundle is assigned to _recuperacionBundle before the null check, so a failed
            // load leaves that field null for any later code that reads it.
            _recuperacionBundle = LoadPackagedBundle(pluginDir, "MivorioRecuperacion.aichorecuperacion");
            if (_recuperacionBundle == null)
            {
                Logger.LogWarning("Could not load packaged Recuperacion bundle.");
                // Returning here skips every piece below, because they all read from the same
                // bundle.
                return;
            }

            // Icons follow one naming pattern: the file is "<prefab>.png" and the sprite name is
            // "<prefab>_Icon". For example, Mivorio_Books_1 reads Mivorio_Books_1.png as sprite
            // Mivorio_Books_1_Icon. Each icon is loaded before its piece is created, because it is
            // passed as an argument.
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Books_1_Model", "Mivorio_Books_1", "Books 1", "A small stack of old books.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Books_1.png", "Mivorio_Books_1_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Books_2_Model", "Mivorio_Books_2", "Books 2", "A small stack of old books.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Books_2.png", "Mivorio_Books_2_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Books_3_Model", "Mivorio_Books_3", "Books 3", "A small stack of old books.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Books_3.png", "Mivorio_Books_3_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Books_4_Model", "Mivorio_Books_4", "Books 4", "A small stack of old books.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Books_4.png", "Mivorio_Books_4_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Books_5_Model", "Mivorio_Books_5", "Books 5", "A small stack of old books.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Books_5.png", "Mivorio_Books_5_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_OpenBook_Model", "Mivorio_OpenBook", "Open Book", "An open book resting on its spine.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_OpenBook.png", "Mivorio_OpenBook_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Scroll_1_Model", "Mivorio_Scroll_1", "Scroll 1", "A rolled parchment scroll.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Scroll_1.png", "Mivorio_Scroll_1_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Scroll_2_Model", "Mivorio_Scroll_2", "Scroll 2", "A rolled parchment scroll.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Scroll_2.png", "Mivorio_Scroll_2_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Scroll_3_Model", "Mivorio_Scroll_3", "Scroll 3", "A rolled parchment scroll.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Scroll_3.png", "Mivorio_Scroll_3_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Scroll_4_Model", "Mivorio_Scroll_4", "Scroll 4", "A rolled parchment scroll.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Scroll_4.png", "Mivorio_Scroll_4_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Vase_Model", "Mivorio_Vase", "Vase", "A decorative ceramic vase.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Vase.png", "Mivorio_Vase_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Alcohol_BoxSet_Model", "Mivorio_Alcohol_BoxSet", "Alcohol Box Set", "A crate stocked with bottles.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Alcohol_BoxSet.png", "Mivorio_Alcohol_BoxSet_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Alcohol_Model", "Mivorio_Alcohol", "Alcohol", "A bottle of homemade liquor.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Alcohol.png", "Mivorio_Alcohol_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Alcohol_Whiskey_Model", "Mivorio_Alcohol_Whiskey", "Whiskey", "A bottle of aged whiskey.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Alcohol_Whiskey.png", "Mivorio_Alcohol_Whiskey_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Alcohol_Bourbon_Model", "Mivorio_Alcohol_Bourbon", "Bourbon", "A bottle of smooth bourbon.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Alcohol_Bourbon.png", "Mivorio_Alcohol_Bourbon_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Alcohol_CuresAll_Model", "Mivorio_Alcohol_CuresAll", "Cure-All Tonic", "A bottle of dubious cure-all tonic.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Alcohol_CuresAll.png", "Mivorio_Alcohol_CuresAll_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Alcohol_Cherry_Brandy_Model", "Mivorio_Alcohol_Cherry_Brandy", "Cherry Brandy", "A bottle of sweet cherry brandy.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Alcohol_Cherry_Brandy.png", "Mivorio_Alcohol_Cherry_Brandy_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Fishing_Tramp_Model", "Mivorio_Fishing_Tramp", "Fishing Tramp", "A woven wooden fish trap lashed together with rope netting.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Fishing_Tramp.png", "Mivorio_Fishing_Tramp_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Wooden_BookShelf_Model", "Mivorio_Wooden_BookShelf", "Wooden BookShelf", "A tall wooden bookshelf filled with books.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Wooden_BookShelf.png", "Mivorio_Wooden_BookShelf_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Wooden_Shelf_Model", "Mivorio_Wooden_Shelf", "Wooden Shelf", "A wooden supply shelf with assorted goods.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Wooden_Shelf.png", "Mivorio_Wooden_Shelf_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Wooden_Ornate_BookCase_Model", "Mivorio_Wooden_Ornate_BookCase", "Ornate Wooden Bookcase", "A tall ornate wooden bookcase filled with books.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "Mivorio_Wooden_Ornate_BookCase.png", "Mivorio_Wooden_Ornate_BookCase_Icon"), "Mivorio_DecorTemplate_Wood");
            // From here the category changes from Misc to Crafting, so these pieces appear under a
            // different build tab than the books and bottles above.
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Cage_1_Model", "Mivorio_Cage_1", "Hanging Iron Cage", "A wrought-iron hanging cage.", Piece.PieceCategory.Crafting, LoadPackagedIcon(pluginDir, "Mivorio_Cage_1.png", "Mivorio_Cage_1_Icon"), "Mivorio_DecorTemplate_Iron");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Cage_2_Model", "Mivorio_Cage_2", "Grounded Iron Cage", "A wrought-iron cage set on the ground.", Piece.PieceCategory.Crafting, LoadPackagedIcon(pluginDir, "Mivorio_Cage_2.png", "Mivorio_Cage_2_Icon"), "Mivorio_DecorTemplate_Iron");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Skeleton_1_Model", "Mivorio_Skeleton_1", "Skeleton 1", "A pile of old bones.", Piece.PieceCategory.Crafting, LoadPackagedIcon(pluginDir, "Mivorio_Skeleton_1.png", "Mivorio_Skeleton_1_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Skeleton_2_Model", "Mivorio_Skeleton_2", "Skeleton 2", "A pile of old bones.", Piece.PieceCategory.Crafting, LoadPackagedIcon(pluginDir, "Mivorio_Skeleton_2.png", "Mivorio_Skeleton_2_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Coffin_1_Model", "Mivorio_Coffin_1", "Wooden Coffin 1", "A simple wooden coffin.", Piece.PieceCategory.Crafting, LoadPackagedIcon(pluginDir, "Mivorio_Coffin_1.png", "Mivorio_Coffin_1_Icon"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Coffin_2_Model", "Mivorio_Coffin_2", "Wooden Coffin 2", "A carved wooden coffin.", Piece.PieceCategory.Crafting, LoadPackagedIcon(pluginDir, "Mivorio_Coffin_2.png", "Mivorio_Coffin_2_Icon"), "Mivorio_DecorTemplate_Wood");
            // Grave markers, statues and structural stone pieces use the Building category and the
            // stone template.
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Cross_1_Model", "Mivorio_Cross_1", "Stone Cross 1", "A weathered stone cross grave marker.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Cross_1.png", "Mivorio_Cross_1_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Cross_2_Model", "Mivorio_Cross_2", "Stone Cross 2", "A weathered stone cross grave marker.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Cross_2.png", "Mivorio_Cross_2_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Graves_1_Model", "Mivorio_Graves_1", "Stone Grave 1", "A carved stone grave slab.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Graves_1.png", "Mivorio_Graves_1_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Graves_2_Model", "Mivorio_Graves_2", "Stone Grave 2", "A carved stone grave slab.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Graves_2.png", "Mivorio_Graves_2_Icon"), "Mivorio_DecorTemplate_Stone");
            // This icon does not follow the "<prefab>.png" and "<prefab>_Icon" pattern; its file
            // and sprite names are given explicitly.
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Statue_Death_Model", "Mivorio_Statue_Death", "Statue Death", "A carved stone statue of Death.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "StatueDeath_mivorio.png", "StatueDeath_mivorio"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Statue_Dwarven_1_Model", "Mivorio_Statue_Dwarven_1", "Statue Dwarven 1", "A carved dwarven stone statue.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Statue_Dwarven_1.png", "Mivorio_Statue_Dwarven_1_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Statue_Dwarven_2_Model", "Mivorio_Statue_Dwarven_2", "Statue Dwarven 2", "A carved dwarven stone statue.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Statue_Dwarven_2.png", "Mivorio_Statue_Dwarven_2_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Statue_Dwarven_3_Model", "Mivorio_Statue_Dwarven_3", "Statue Dwarven 3", "A carved dwarven stone statue.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Statue_Dwarven_3.png", "Mivorio_Statue_Dwarven_3_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Statue_Wolf_Left_Model", "Mivorio_Statue_Wolf_Left", "Statue Wolf Left", "A carved stone wolf statue facing left.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Statue_Wolf_Left.png", "Mivorio_Statue_Wolf_Left_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Statue_Wolf_Right_Model", "Mivorio_Statue_Wolf_Right", "Statue Wolf Right", "A carved stone wolf statue facing right.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Statue_Wolf_Right.png", "Mivorio_Statue_Wolf_Right_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Stone_Arch_2_Model", "Mivorio_Stone_Arch_1", "Stone Arch 1", "A large carved stone archway.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Stone_Arch_1.png", "Mivorio_Stone_Arch_1_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Stone_Floor_Model", "Mivorio_Stone_Floor", "Stone Floor 4x4", "A 4x4 carved stone floor slab.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Stone_Floor.png", "Mivorio_Stone_Floor_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Stone_Wall_Model", "Mivorio_Stone_Wall", "Stone Wall 4x4", "A 4x4 carved stone wall panel.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Stone_Wall.png", "Mivorio_Stone_Wall_Icon"), "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_recuperacionBundle, "Mivorio_Stone_Wall_Head_Model", "Mivorio_Stone_Wall_Head", "Stone Wall Head", "A carved stone wall panel with a head relief.", Piece.PieceCategory.Building, LoadPackagedIcon(pluginDir, "Mivorio_Stone_Wall_Head.png", "Mivorio_Stone_Wall_Head_Icon"), "Mivorio_DecorTemplate_Stone");
        }

        /// <summary>
        /// Builds the two tomb pieces from their own bundle. Their icons are loaded with
        /// LoadRuntimeIcon rather than LoadPackagedIcon.
        /// </summary>
        private void LoadGraveyardTombsPrefabs(string pluginDir)
        {
            _graveyardTombsBundle = LoadPackagedBundle(pluginDir, "MivorioGraveyardTombs.aichograveyardtombs");
            if (_graveyardTombsBundle == null)
            {
                Logger.LogWarning("Could not load packaged graveyard tombs bundle.");
                return;
            }

            // The icon of the piece named Mivorio_Stone_Altar is looked up once, before either
            // tomb icon, and passed to both LoadRuntimeIcon calls.
            Sprite altarIcon = FindLoadedPieceIcon("Mivorio_Stone_Altar");
            Sprite tomb5Icon = LoadRuntimeIcon(pluginDir, "Tomb5Icon.png", "Tomb5Icon", altarIcon);
            Sprite tomb6Icon = LoadRuntimeIcon(pluginDir, "Tomb6Icon.png", "Tomb6Icon", altarIcon);
            // The model, prefab and display names come from different schemes. Tomb5_Model becomes
            // prefab Mivorio_Stone_Tombs_1, shown as "Tomb 5", so any lookup must use the prefab
            // name.
            CreateRuntimePieceFromBundle(_graveyardTombsBundle, "Tomb5_Model", "Mivorio_Stone_Tombs_1", "Tomb 5", "A weathered stone tomb from an old graveyard.", Piece.PieceCategory.Building, tomb5Icon, "Mivorio_DecorTemplate_Stone");
            CreateRuntimePieceFromBundle(_graveyardTombsBundle, "Tomb6_Model", "Mivorio_Stone_Tombs_2", "Tomb 6", "A carved stone tomb from an old graveyard.", Piece.PieceCategory.Building, tomb6Icon, "Mivorio_DecorTemplate_Stone");
        }

        /// <summary>
        /// Loads the jungle foliage bundle into _jungleFoliageBundle and warns if it is null; this
        /// method creates no pieces.
        /// </summary>
        private void LoadJungleFoliagePrefabs(string pluginDir)
        {
            _jungleFoliageBundle = LoadPackagedBundle(pluginDir, "MivorioJungleFoliage.aichofoliage");
            if (_jungleFoliageBundle == null)
            {
                Logger.LogWarning("Could not load packaged jungle foliage bundle.");
                return;
            }
        }

        /// <summary>
        /// Builds nine pot pieces from two index-paired arrays. They all share one description, the
        /// Misc category and the wood template.
        /// </summary>
        private void LoadPotsPrefabs(string pluginDir)
        {
            _potsBundle = LoadPackagedBundle(pluginDir, "MivorioPots.aichopots");
            if (_potsBundle == null)
            {
                Logger.LogWarning("Could not load packaged pots bundle.");
                return;
            }

            // Every other name is derived from these prefab names. For example,
            // "Mivorio_Pot_Big_1" gives model asset "Mivorio_Pot_Big_1_Model", icon file
            // "Mivorio_Pot_Big_1.png" and sprite "Mivorio_Pot_Big_1_Icon".
            string[] potNames =
            {
                "Mivorio_Pot_Big_1",
                "Mivorio_Pot_Big_2",
                "Mivorio_Pot_Big_3",
                "Mivorio_Pot_Big_4",
                "Mivorio_Pot_Big_5",
                "Mivorio_Pot_1",
                "Mivorio_Pot_2",
                "Mivorio_Pot_3",
                "Mivorio_Pot_4"
            };
            // The display names shown to the player, in the same order as potNames.
            string[] potDisplayNames =
            {
                "Potted Big 1",
                "Potted Big 2",
                "Potted Big 3",
                "Potted Big 4",
                "Potted Big 5",
                "Potted 1",
                "Potted 2",
                "Potted 3",
                "Potted 4"
            };

            // The two arrays are paired by index and must stay the same length and order. The loop
            // is bounded by potNames, so a shorter display-name array throws at the first
            // missing index.
            for (int i = 0; i < potNames.Length; i++)
            {
                // The name strings are built inside the call, so the asset names in the bundle
                // must match the derived "_Model" suffix exactly. For example, index 5 creates
                // Mivorio_Pot_1 from asset Mivorio_Pot_1_Model, shown as "Potted 1".
                CreateRuntimePieceFromBundle(
                    _potsBundle,
                    potNames[i] + "_Model",
                    potNames[i],
                    potDisplayNames[i],
                    "A decorative potted plant.",
                    Piece.PieceCategory.Misc,
                    LoadPackagedIcon(pluginDir, potNames[i] + ".png", potNames[i] + "_Icon"),
                    "Mivorio_DecorTemplate_Wood");
            }
        }

        /// <summary>
        /// Builds one piece per entry of RugPrefabNames. ConfigureRugs walks the same list later,
        /// so both methods operate on the same set of prefab names.
        /// </summary>
        private void LoadMivorioRugsPrefabs(string pluginDir)
        {
            _rugsBundle = LoadPackagedBundle(pluginDir, "MivorioRugs.aichorugs");
            if (_rugsBundle == null)
            {
                Logger.LogWarning("Could not load packaged rugs bundle.");
                return;
            }

            foreach (string rugName in RugPrefabNames)
            {
                // The display name comes from RugDisplayNames. A rug with no entry there is shown
                // under its raw prefab name instead of failing.
                string displayName;
                if (!RugDisplayNames.TryGetValue(rugName, out displayName))
                {
                    displayName = rugName;
                }
                // Ordinal comparison keeps the prefix match independent of culture. Example:
                // "Mivorio_Rug_Blue_2" gives "mivorio_rug_blue_2", so the model asset is
                // "mivorio_rug_blue_2_Model" and the icon file is "mivorio_rug_blue_2.png". A name
                // without the prefix is used unchanged for both.
                string assetBase = rugName.StartsWith("Mivorio_Rug_", StringComparison.Ordinal)
                    ? "mivorio_rug_" + rugName.Substring("Mivorio_Rug_".Length).ToLowerInvariant()
                    : rugName;
                // The created prefab keeps the original rugName, while the model and icon use the
                // lowercased assetBase. Unlike the other loaders, the icon sprite name here has no
                // "_Icon" suffix.
                CreateRuntimePieceFromBundle(
                    _rugsBundle,
                    assetBase + "_Model",
                    rugName,
                    displayName,
                    "A decorative floor rug.",
                    Piece.PieceCategory.Misc,
                    LoadPackagedIcon(pluginDir, assetBase + ".png", assetBase),
                    "Mivorio_DecorTemplate_Wood");
            }
        }

        /// <summary>
        /// Builds the two nomo pieces. The model assets and icon files use lowercase
        /// "mivorio_nomo_" names, while the prefabs are named Mivorio_Gnome_Red and
        /// Mivorio_Gnome_Green, and each icon sprite takes the prefab name.
        /// </summary>
        private void LoadNomoPrefabs(string pluginDir)
        {
            _nomoBundle = LoadPackagedBundle(pluginDir, "MivorioNomo.aichonomo");
            if (_nomoBundle == null)
            {
                Logger.LogWarning("Could not load packaged nomo bundle.");
                return;
            }

            CreateRuntimePieceFromBundle(_nomoBundle, "mivorio_nomo_red_Model", "Mivorio_Gnome_Red", "Red Nomo", "A small decorative nomo painted red.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "mivorio_nomo_red.png", "Mivorio_Gnome_Red"), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_nomoBundle, "mivorio_nomo_green_Model", "Mivorio_Gnome_Green", "Green Nomo", "A small decorative nomo painted green.", Piece.PieceCategory.Misc, LoadPackagedIcon(pluginDir, "mivorio_nomo_green.png", "Mivorio_Gnome_Green"), "Mivorio_DecorTemplate_Wood");
        }

        /// <summary>
        /// Forces every prefab named in MivorioCatNature to ground-only placement. It counts only
        /// the pieces it actually switched, so a second call finds nothing to change and logs
        /// nothing.
        /// </summary>
        private void ConfigureNatureGroundOnlyPlacement()
        {
            if (!_enabled.Value)
            {
                return;
            }

            int changed = 0;
            foreach (string name in MivorioCatNature)
            {
                // A prefab from this plugin's loaded set wins, and FindZNetPrefab is asked only
                // when that lookup returns null. Names found in neither place, or prefabs without
                // a Piece, are skipped silently.
                GameObject prefab = FindLoadedPrefab(name) ?? FindZNetPrefab(name);
                if (prefab == null) continue;
                Piece piece = prefab.GetComponent<Piece>();
                if (piece == null) continue;
                // Pieces that are already ground-only are not counted. For example, with 10 names,
                // 2 not found and 3 already ground-only, changed ends at 5.
                if (piece.m_groundOnly) continue;
                piece.m_groundOnly = true;
                changed++;
            }
            // The summary is written only when _logChanges is on and at least one piece changed.
            if (_logChanges.Value && changed > 0)
            {
                Logger.LogInfo("Restricted " + changed + " Nature piece(s) to ground-only placement.");
            }
        }

        /// <summary>
        /// Rewrites each rug prefab so it can be placed like the game's rug_deer. It clears
        /// placement restrictions, copies rug_deer's placement and damage effects, flattens
        /// non-mesh colliders into thin solid hitboxes, and gives every mesh a solid MeshCollider.
        /// It returns early while ZNetScene.instance is null, before any prefab is touched.
        /// </summary>
        private void ConfigureRugs()
        {
            if (!_enabled.Value || ZNetScene.instance == null)
            {
                return;
            }

            // rug_deer is fetched once, outside the loop. If it is missing, rugDeerPiece and
            // rugDeerWornTear are null, the copy steps below are skipped, and every other change
            // is still applied.
            GameObject rugDeerPrefab = FindZNetPrefab("rug_deer");
            Piece rugDeerPiece = rugDeerPrefab != null ? rugDeerPrefab.GetComponent<Piece>() : null;
            WearNTear rugDeerWornTear = rugDeerPrefab != null ? rugDeerPrefab.GetComponent<WearNTear>() : null;

            int changed = 0;
            foreach (string rugName in RugPrefabNames)
            {
                // As with the Nature pieces, a loaded prefab is preferred over the ZNetScene
                // lookup, and rug names found nowhere are skipped without being counted.
                GameObject prefab = FindLoadedPrefab(rugName) ?? FindZNetPrefab(rugName);
                if (prefab == null)
                {
                    continue;
                }

                Piece piece = prefab.GetComponent<Piece>();
                if (piece != null)
                {
                    // Every restriction listed here is switched off and dungeon placement is
                    // switched on, overriding whatever values the prefab or its decor template
                    // carried. This lets the rug go on floors, wood and other surfaces.
                    piece.m_groundPiece = false;
                    piece.m_groundOnly = false;
                    piece.m_cultivatedGroundOnly = false;
                    piece.m_notOnFloor = false;
                    piece.m_notOnWood = false;
                    piece.m_inCeilingOnly = false;
                    piece.m_onlyInTeleportArea = false;
                    piece.m_noClipping = false;
                    piece.m_clipEverything = false;
                    piece.m_allowedInDungeons = true;
                    // The tilt, water and alternate-ground rules and the place effect follow
                    // rug_deer only when it was found; otherwise the rug keeps its own values for
                    // these fields.
                    if (rugDeerPiece != null)
                    {
                        piece.m_notOnTiltingSurface = rugDeerPiece.m_notOnTiltingSurface;
                        piece.m_waterPiece = rugDeerPiece.m_waterPiece;
                        piece.m_noInWater = rugDeerPiece.m_noInWater;
                        piece.m_allowAltGroundPlacement = rugDeerPiece.m_allowAltGroundPlacement;
                        piece.m_placeEffect = rugDeerPiece.m_placeEffect;
                    }
                }

                WearNTear wornTear = prefab.GetComponent<WearNTear>();
                // Both components must exist. A rug without WearNTear, or a missing rug_deer,
                // leaves these settings untouched, including the fragment and support flags set
                // below.
                if (wornTear != null && rugDeerWornTear != null)
                {
                    // Inherit rug_deer's hit/destroyed effects.
                    wornTear.m_hitEffect = rugDeerWornTear.m_hitEffect;
                    wornTear.m_destroyedEffect = rugDeerWornTear.m_destroyedEffect;
                    wornTear.m_autoCreateFragments = false;
                    wornTear.m_supports = true;
                    wornTear.m_noSupportWear = true;
                }

                // The true argument includes inactive children. MeshColliders are skipped here so
                // their own settings are kept. Every other collider is moved to layer 16 and made
                // non-trigger, so it still registers as a hitbox.
                foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
                {
                    if (collider == null)
                    {
                        continue;
                    }
                    if (collider is MeshCollider)
                    {
                        continue;
                    }
                    else
                    {
                        collider.gameObject.layer = 16;
                        collider.isTrigger = false;
                        if (collider is BoxCollider box)
                        {
                            // Only a box collider's height and vertical center change, while x and
                            // z keep their size and position. For example, a box of size (2, 1, 3)
                            // centered at (0, 0.5, 0) becomes (2, 0.05, 3) centered at (0, 0.025,
                            // 0), spanning local y from 0 to 0.05.
                            Vector3 size = box.size;
                            size.y = 0.05f;
                            box.size = size;
                            Vector3 center = box.center;
                            center.y = 0.025f;
                            box.center = center;
                        }
                    }
                }

                // Root stays on layer 16 (piece_nonsolid); each mesh gets a solid MeshCollider on layer 10 (piece).
                MeshFilter[] meshFilters = prefab.GetComponentsInChildren<MeshFilter>(true);
                // This layer is set before the mesh loop, so any object that holds a MeshFilter
                // ends on layer 10, because the loop below sets its layer last.
                prefab.layer = 16;
                // A rug with no MeshFilter only gets an optional warning and no solid collider,
                // yet it is still counted in changed below.
                if (meshFilters == null || meshFilters.Length == 0)
                {
                    if (_logChanges.Value)
                    {
                        Logger.LogWarning("[RUGCOLLIDER] " + rugName + ": no MeshFilter found under the prefab at all - cannot add a solid collider.");
                    }
                }
                else
                {
                    int added = 0;
                    int already = 0;
                    foreach (MeshFilter meshFilter in meshFilters)
                    {
                        // Filters without a shared mesh are skipped, and their objects keep
                        // whatever layer they had.
                        if (meshFilter == null || meshFilter.sharedMesh == null) { continue; }
                        GameObject meshObject = meshFilter.gameObject;
                        MeshCollider existing = meshObject.GetComponent<MeshCollider>();
                        // An existing MeshCollider is left as it is, with its mesh and convex
                        // setting unchanged, and is only counted. Calling this method again
                        // therefore finds the colliders added the first time and adds no
                        // duplicates.
                        if (existing == null)
                        {
                            MeshCollider meshCollider = meshObject.AddComponent<MeshCollider>();
                            meshCollider.sharedMesh = meshFilter.sharedMesh;
                            // A non-convex collider follows the exact mesh surface rather than its
                            // convex hull.
                            meshCollider.convex = false;
                            added++;
                        }
                        else
                        {
                            already++;
                        }
                        // The layer is forced for both newly added and already present colliders.
                        meshObject.layer = 10;
                    }
                    if (_logChanges.Value)
                    {
                        Logger.LogInfo("[RUGCOLLIDER] " + rugName + ": "
                            + meshFilters.Length + " MeshFilter(s) found, "
                            + added + " solid MeshCollider(s) added, "
                            + already + " already present, layer forced to 10 (piece).");
                    }
                }

                // changed counts every rug prefab that was found and processed, whether or not a
                // collider was added.
                changed++;
            }

            // One summary line is written after the loop, again only when logging is on and at
            // least one rug was found.
            if (_logChanges.Value && changed > 0)
            {
                Logger.LogInfo("Configured " + changed + " Mivorio rugs (piece_nonsolid hitbox + solid mesh collider like rug_deer, ground-snapping, rug_deer effects).");
            }
        }
    }
}
