/*
 * Checks what the plug-in builds once Host.Start has loaded it and stepped the world: the Molten
 * Hammer item with its own piece table, recipe and name-hash alias, the repair of item data that
 * drifted from its prefab, and the configure pass that sets piece costs, stations, order, effects
 * and fittings. Small helpers find items in ObjectDB by prefab name, read a tool's piece table,
 * and turn requirements into "Item:amount" strings joined by commas, so expected costs compare as
 * plain strings. Host.Field and Host.Call reach the plug-in's private members by name, so renaming
 * those members breaks these tests. Every test begins by resetting the engine through Host.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace DalbeVel.Tests
{
    public class HammerAndConfigureTests
    {
        /// <summary>
        /// Returns null when no ObjectDB item has that prefab name, and the null check skips empty
        /// slots in the list. PassIsSkippedWhileZNetSceneOrHammerIsMissing relies on this null to
        /// see that the Molten Hammer is absent.
        /// </summary>
        private static GameObject Item(string name) => ObjectDB.instance.m_items.FirstOrDefault(item => item != null && item.name == name);

        /// <summary>
        /// Throws when the item is missing, because GetComponent then runs on the null returned by
        /// Item. Only call it after the world has started.
        /// </summary>
        private static PieceTable Table(string itemName) => Item(itemName).GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces;

        /// <summary>
        /// A null array stays null, so a refused parse can compare equal to an expected null, and
        /// an empty array gives "". For example, requirements Wood×3 then Stone×2 become
        /// "Wood:3,Stone:2", in array order and with no spaces.
        /// </summary>
        private static string Costs(Piece.Requirement[] requirements) =>
            requirements == null ? null : string.Join(",", requirements.Select(r => r.m_resItem.gameObject.name + ":" + r.m_amount));

        private static string[] Names(EffectList effects) => effects.m_effectPrefabs.Select(e => e.m_prefab.name).ToArray();

        /// <summary>
        /// Reads the plug-in's private _piecePrefabs collection, which holds every build piece the
        /// plug-in created.
        /// </summary>
        private static List<GameObject> Pieces(BaseUnityPlugin plugin) => ((IEnumerable)Host.Field(plugin, "_piecePrefabs")).Cast<GameObject>().ToList();

        /// <summary>
        /// Joins the five static rank arrays in a fixed order: misc, building, heavy, furniture,
        /// nature. The result is the full rank list that the table order is checked against.
        /// </summary>
        private static string[] CustomOrder(BaseUnityPlugin plugin) =>
            new[] { "_customOrderMisc", "_customOrderBuilding", "_customOrderHeavy", "_customOrderFurniture", "_customOrderNature" }
                .SelectMany(field => (string[])Host.Field(plugin.GetType(), field)).ToArray();

        /// <summary>The Molten Hammer item, its own table (repair first), its recipe and the "Molten Hammer" alias; the Hammer's table is left alone.</summary>
        [Fact]
        public void MoltenHammerHasItsTableRecipeAndAliasAndLeavesTheHammerAlone()
        {
            Host.Start();
            GameObject hammer = Item("Mivorio_MoltenHammer");
            ItemDrop drop = hammer.GetComponent<ItemDrop>();
            Assert.Equal("Molten Hammer", drop.m_itemData.m_shared.m_name);
            PieceTable table = drop.m_itemData.m_shared.m_buildPieces;
            // Index 0 must be the tool's own repair piece, not the Hammer's shared piece_repair.
            Assert.Equal("piece_repair_mivorio_molten", table.m_pieces[0].name);
            Assert.Contains(table.m_pieces, piece => piece.name == "Mivorio_WheatSack");
            // Assert.Single also proves the recipe was added only once.
            Recipe recipe = Assert.Single(ObjectDB.instance.m_recipes, r => r.m_item == drop);
            Assert.Equal("Wood:3,Stone:2", Costs(recipe.m_resources));

            // The alias is answered by the lookups' patches even once the registers lose it.
            int alias = "Molten Hammer".GetStableHashCode();
            ((IDictionary)Host.Field(ObjectDB.instance, "m_itemByHash")).Remove(alias);
            ((IDictionary)Host.Field(ZNetScene.instance, "m_namedPrefabs")).Remove(alias);
            // GetStableHashCode gives the same hash the registers use as a key. Both lookups must
            // still return the hammer after that key is removed from m_itemByHash and
            // m_namedPrefabs.
            Assert.Same(hammer, ObjectDB.instance.GetItemPrefab(alias));
            Assert.Same(hammer, ZNetScene.instance.GetPrefab(alias));

            PieceTable vanilla = Table("Hammer");
            Assert.NotSame(vanilla, table);
            Assert.Equal("piece_repair", vanilla.m_pieces[0].name);
            // The Hammer keeps piece_repair first, and every piece it holds comes from
            // StandInContent.NetPrefabs, so none of the plug-in's pieces got into it.
            Assert.All(vanilla.m_pieces, piece => Assert.Contains(piece, StandInContent.NetPrefabs));
        }

        /// <summary>A Molten Hammer item whose data drifted from the prefab's is mended when equipped and when its visuals are set up.</summary>
        [Fact]
        public void DriftedMoltenHammerItemIsMendedAtEquipItemAndSetupVisEquipment()
        {
            Host.Start();
            GameObject hammer = Item("Mivorio_MoltenHammer");
            Player player = Player.m_localPlayer;
            // Adds a real hammer to the inventory, then removes its prefab link and gives it bare
            // shared data that carries only the display name. The repair has to recognise the item
            // from that name alone.
            ItemDrop.ItemData Drifted()
            {
                ItemDrop.ItemData item = player.GetInventory().AddItem(hammer, 1);
                item.m_dropPrefab = null;
                item.m_shared = new ItemDrop.ItemData.SharedData { m_name = "Molten Hammer" };
                return item;
            }

            // An item the player no longer carries is refused before any visual is set up, so only
            // EquipItem's own patch can mend it.
            ItemDrop.ItemData refused = Drifted();
            player.GetInventory().RemoveOneItem(refused);
            // EquipItem returns false for an item that is not in the inventory. The patch must
            // repair the data even though the call is refused.
            Assert.False(player.EquipItem(refused, false));
            ItemDrop.ItemData hidden = Drifted();
            // m_hiddenLeftItem is private on Humanoid, so reflection places the drifted item
            // there. This item reaches only SetupVisEquipment's patch.
            typeof(Humanoid).GetField("m_hiddenLeftItem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(player, hidden);
            player.SetupVisEquipment(player.GetComponent<VisEquipment>(), false);

            foreach (ItemDrop.ItemData item in new[] { refused, hidden })
            {
                // Repaired means the prefab link is restored and the shared data is the prefab's
                // own instance, not an equal copy.
                Assert.Same(hammer, item.m_dropPrefab);
                Assert.Same(hammer.GetComponent<ItemDrop>().m_itemData.m_shared, item.m_shared);
            }
        }

        /// <summary>After the world starts, the pieces have their costs, stations, tables, order, effects, fittings, materials and icons.</summary>
        [Fact]
        public void ConfigurePassGivesCostsStationsTablesEffectsAndFittings()
        {
            BaseUnityPlugin plugin = Host.Start();
            List<GameObject> pieces = Pieces(plugin);
            GameObject Piece(string name) => pieces.Single(prefab => prefab.name == name);

            // RequirementsByPrefab holds requirement strings as written, which may contain spaces,
            // so Replace(" ", "") makes them comparable with Costs. The count check fails when a
            // configured name has no built piece.
            IDictionary<string, string> requested = (IDictionary<string, string>)Host.Field(plugin.GetType(), "RequirementsByPrefab");
            List<GameObject> costed = pieces.Where(prefab => requested.ContainsKey(prefab.name)).ToList();
            Assert.Equal(requested.Count, costed.Count);
            Assert.All(costed, prefab => Assert.Equal(requested[prefab.name].Replace(" ", ""), Costs(prefab.GetComponent<Piece>().m_resources)));
            // Each of these three pieces checks one station: forge, workbench and stonecutter. The
            // material rule that picks them is tested in StationIsChosenFromTheMaterials.
            Assert.Equal("forge", Piece("Mivorio_FryingPan").GetComponent<Piece>().m_craftingStation.name);
            Assert.Equal("piece_workbench", Piece("Mivorio_Chair_Viking").GetComponent<Piece>().m_craftingStation.name);
            Assert.Equal("piece_stonecutter", Piece("Mivorio_Stone_Throne").GetComponent<Piece>().m_craftingStation.name);

            PieceTable table = Table("Mivorio_MoltenHammer");
            string[] order = CustomOrder(plugin);
            // Only ranked names are compared. Their order in the table must match their order in
            // the rank list, whatever unranked pieces sit between them. Requiring more than 150
            // stops a nearly empty table from passing trivially.
            List<string> ranked = table.m_pieces.Select(prefab => prefab.name).Where(order.Contains).ToList();
            Assert.Equal(order.Where(ranked.Contains), ranked);
            Assert.True(ranked.Count > 150, ranked.Count.ToString());
            HashSet<string> excluded = (HashSet<string>)Host.Field(plugin.GetType(), "ExcludedPrefabNames");
            // An excluded name must appear in no PieceTable anywhere and in no ZNetScene prefab.
            Assert.DoesNotContain(Resources.FindObjectsOfTypeAll<PieceTable>().SelectMany(t => t.m_pieces).Concat(ZNetScene.instance.m_prefabs), prefab => excluded.Contains(prefab.name));
            Assert.Contains(table.m_pieces, prefab => prefab.name == "Mivorio_Palm_Sappling_1");
            // The sapling belongs to the Molten Hammer, and no plug-in piece may remain in the
            // Cultivator's table.
            Assert.DoesNotContain(Table("Cultivator").m_pieces, prefab => prefab.name.StartsWith("Mivorio_"));

            GameObject chair = Piece("Mivorio_Chair_Viking");
            Assert.Equal(new[] { "vfx_Place_chest", "sfx_build_hammer_wood" }, Names(chair.GetComponent<Piece>().m_placeEffect));
            Assert.Contains("sfx_wood_destroyed", Names(chair.GetComponent<WearNTear>().m_destroyedEffect));

            // These values are copied from game prefabs: health from stone_floor and container
            // width from piece_chest. The bench must carry three Chair components.
            Assert.Equal(Host.Prefab("stone_floor").GetComponent<WearNTear>().m_health, Piece("Mivorio_Stone_Floor").GetComponent<WearNTear>().m_health);
            Assert.Equal(3, Piece("Mivorio_Bench_Wood").GetComponentsInChildren<Chair>(true).Length);
            Assert.Equal(Host.Prefab("piece_chest").GetComponent<Container>().m_width, Piece("Mivorio_Wardrobe_1").GetComponent<Container>().m_width);
            Assert.NotNull(Piece("Mivorio_Table_Medieval").transform.Find("Mivorio_TableTopSurface").GetComponent<BoxCollider>());
            Assert.NotNull(Piece("Mivorio_Chandelier_Iron").GetComponentInChildren<Fireplace>(true).m_fuelItem);
            Material web = Piece("Mivorio_Web_Vertical").GetComponentInChildren<Renderer>(true).sharedMaterial;
            // A _Cull value of 0 turns culling off, so both faces of the web are drawn.
            Assert.Equal(0f, web.GetFloat("_Cull"));
            // The icon must be the same Sprite object as the override, not merely an equal one.
            Assert.Same(((IDictionary<string, Sprite>)Host.Field(plugin, "_pieceIconOverrides"))["Mivorio_Catel_1"], Piece("Mivorio_Catel_1").GetComponent<Piece>().m_icon);
        }

        /// <summary>The pass run again after ObjectDB.CopyOtherDB gives the same world (nothing twice, strays taken out of other tables).</summary>
        [Fact]
        public void PassRunAgainAfterCopyOtherDBChangesNothingTwice()
        {
            BaseUnityPlugin plugin = Host.Start();
            // Registers are sorted, so only their contents are compared, but table order is kept
            // because order is part of the result. For each piece the snapshot counts effects,
            // transforms and components, so anything added a second time changes a count.
            string Snapshot() => string.Join("\n", new[]
            {
                string.Join(",", ObjectDB.instance.m_items.Select(item => item.name).OrderBy(name => name)),
                string.Join(",", ObjectDB.instance.m_recipes.Select(recipe => recipe.name + "=" + Costs(recipe.m_resources)).OrderBy(name => name)),
                string.Join(",", ZNetScene.instance.m_prefabs.Select(prefab => prefab.name).OrderBy(name => name)),
                string.Join(",", Table("Mivorio_MoltenHammer").m_pieces.Select(prefab => prefab.name)),
                string.Join(",", Table("Hammer").m_pieces.Select(prefab => prefab.name)),
                string.Join(",", Table("Cultivator").m_pieces.Select(prefab => prefab.name)),
            }.Concat(Pieces(plugin).Select(prefab =>
            {
                Piece piece = prefab.GetComponent<Piece>();
                WearNTear wear = prefab.GetComponent<WearNTear>();
                return prefab.name + ":" + Costs(piece.m_resources) + "@" + (piece.m_craftingStation == null ? "" : piece.m_craftingStation.name)
                    + " place=" + (piece.m_placeEffect == null ? 0 : piece.m_placeEffect.m_effectPrefabs.Length)
                    + " destroy=" + (wear == null || wear.m_destroyedEffect == null ? 0 : wear.m_destroyedEffect.m_effectPrefabs.Length)
                    + " parts=" + prefab.GetComponentsInChildren<Transform>(true).Length
                    + " components=" + prefab.GetComponentsInChildren<Component>(true).Length;
            })));
            string before = Snapshot();
            // Counting this log line proves the pass really ran again; without it, an unchanged
            // snapshot would also pass if nothing had run.
            int passes = Host.Log().Count(line => line.Contains(" Dalbevel. Requirements changed: "));
            // What another mod put into other tools' tables is taken out again: a nature piece, a tree.
            Table("Cultivator").m_pieces.Add(Host.Prefab("Mivorio_Palm_Sappling_1"));
            // The sapling and the tree are placed where they do not belong, and the second pass
            // must take them out so the snapshot matches.
            Table("Hammer").m_pieces.Add(Host.Prefab("Mivorio_Palm_1"));

            // Copying ObjectDB onto itself triggers the pass again, and five frames let it run.
            ObjectDB.instance.CopyOtherDB(ObjectDB.instance);
            EngineLoop.Step(5);

            Assert.True(Host.Log().Count(line => line.Contains(" Dalbevel. Requirements changed: ")) > passes);
            Assert.Equal(before, Snapshot());
        }

        /// <summary>ParseRequirements: a whole good string, or null for any malformed entry or unknown item.</summary>
        [Fact]
        public void ParseRequirementsTakesTheWholeStringOrNothing()
        {
            BaseUnityPlugin plugin = Host.Start();
            (string value, string expected)[] cases =
            {
                ("Wood:3,Stone:2", "Wood:3,Stone:2"),
                (" wood : 3 ,, Stone:0 ", "Wood:3,Stone:0"),
                ("", ""),
                ("Wood", null),
                ("Wood:three", null),
                ("Wood:-1", null),
                ("Wood:1:2", null),
                ("Wood:3,NoSuchItem:1", null),
            };
            // The second case shows that spaces are trimmed, empty entries are skipped, item names
            // match regardless of case and come back in the item's own spelling, and a zero amount
            // is kept. Any bad entry rejects the whole string.
            foreach ((string value, string expected) in cases)
            {
                Piece.Requirement[] parsed = (Piece.Requirement[])Host.Call(plugin, "ParseRequirements", value);
                Assert.Equal(expected, Costs(parsed));
                // Every parsed requirement has m_recover set and m_amountPerLevel at zero.
                Assert.All(parsed ?? new Piece.Requirement[0], requirement => Assert.True(requirement.m_recover && requirement.m_amountPerLevel == 0));
            }
        }

        /// <summary>The crafting station follows the materials: any metal gives the forge, else any stone the stonecutter, else the workbench.</summary>
        [Fact]
        public void StationIsChosenFromTheMaterials()
        {
            BaseUnityPlugin plugin = Host.Start();
            (string value, string expected)[] cases =
            {
                ("Wood:5,FineWood:2", "piece_workbench"),
                ("Wood:5,Stone:2", "piece_stonecutter"),
                ("BlackMarble:4", "piece_stonecutter"),
                ("Stone:2,IronNails:1", "forge"),
                ("Iron:0,Stone:1", "piece_stonecutter"),
            };
            // Iron:0 next to Stone gives the stonecutter, so a metal counts only when its amount
            // is above zero. IronNails counts as a metal and wins over the stone beside it.
            foreach ((string value, string expected) in cases)
            {
                object parsed = Host.Call(plugin, "ParseRequirements", value);
                Assert.Equal(expected, Host.Call(plugin.GetType(), "GetConstructionStationForRequirements", parsed));
            }
            // The null is wrapped in an object array; otherwise params would take null as the
            // argument array itself. A null requirement list falls back to the workbench.
            Assert.Equal("piece_workbench", Host.Call(plugin.GetType(), "GetConstructionStationForRequirements", new object[] { null }));
        }

        /// <summary>The custom order: repair first, ranked names in rank order with their group's category, then the rest in their own order.</summary>
        [Fact]
        public void CustomOrderPutsRepairFirstThenRankedThenTheRest()
        {
            BaseUnityPlugin plugin = Host.Start();
            PieceTable table = Table("Mivorio_MoltenHammer");
            string[] order = CustomOrder(plugin);
            // Reversing the table gives the method real reordering to do. The list named rest
            // keeps the reversed order, which the method must preserve for unranked pieces.
            List<GameObject> shuffled = Enumerable.Reverse(table.m_pieces).ToList();
            List<GameObject> rest = shuffled.Where(prefab => !order.Contains(prefab.name) && !prefab.name.Contains("repair")).ToList();
            Assert.NotEmpty(rest);
            GameObject rope = shuffled.Single(prefab => prefab.name == "Mivorio_Rope_1");
            // The rope's category is changed to Misc to show that the method writes back its
            // group's category, not only positions.
            rope.GetComponent<Piece>().m_category = Piece.PieceCategory.Misc;
            table.m_pieces.Clear();
            table.m_pieces.AddRange(shuffled);

            Host.Call(plugin, "ApplyCustomPieceOrder");

            List<string> names = table.m_pieces.Select(prefab => prefab.name).ToList();
            Assert.Equal("piece_repair_mivorio_molten", names[0]);
            List<string> ranked = names.Where(order.Contains).ToList();
            Assert.Equal(order.Where(ranked.Contains), ranked);
            // Unranked pieces follow the repair piece and the ranked block, in the order they had
            // before the call.
            Assert.Equal(rest.Select(prefab => prefab.name), names.Skip(1 + ranked.Count));
            Assert.Equal((Piece.PieceCategory)5, rope.GetComponent<Piece>().m_category);
        }

        /// <summary>The pass is skipped while ZNetScene or the Hammer is missing, and runs once both are there.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void PassIsSkippedWhileZNetSceneOrHammerIsMissing(bool sceneWithoutHammer)
        {
            Host.LoadPlugin();
            StandInWorld.StartMenu();
            // With false, only the menu starts, so there is no ZNetScene; with true, the scene
            // starts after the Hammer is removed from the content.
            if (sceneWithoutHammer)
            {
                StandInContent.Items.RemoveAll(item => item.name == "Hammer");
                StandInWorld.StartScene();
            }
            EngineLoop.Step(2);
            // The log names which missing precondition stopped the pass, and the Molten Hammer
            // must not exist yet.
            Assert.Contains(Host.Log(), line => line.Contains(sceneWithoutHammer ? "vanilla Hammer item not resolvable" : "ZNetScene.instance not ready"));
            Assert.Null(Item("Mivorio_MoltenHammer"));

            // Copying the ObjectDB prefab in or starting the scene must lead to the pass running
            // within two frames.
            if (sceneWithoutHammer)
            {
                ObjectDB.instance.CopyOtherDB(StandInWorld.ObjectDBPrefab);
            }
            else
            {
                StandInWorld.StartScene();
            }
            EngineLoop.Step(2);
            Assert.NotNull(Item("Mivorio_MoltenHammer"));
        }

        /// <summary>With another mod's HammerMolten item present and no Hammer recipe, its recipe takes the fixed requirements, once.</summary>
        [Fact]
        public void HammerMoltenRecipeTakesTheFixedRequirementsWithoutAHammerRecipe()
        {
            BaseUnityPlugin plugin = Host.Start();
            // A Wood copy named HammerMolten acts as the other mod's item. Removing the Hammer's
            // recipes forces the fixed requirements.
            GameObject molten = UnityEngine.Object.Instantiate(Item("Wood"));
            molten.name = "HammerMolten";
            ObjectDB.instance.m_items.Add(molten);
            ObjectDB.instance.m_recipes.RemoveAll(recipe => recipe.m_item.gameObject.name == "Hammer");

            // Calling it twice proves the second call adds nothing, and Assert.Single below checks
            // this.
            Host.Call(plugin, "AddHammerMoltenRecipe");
            Host.Call(plugin, "AddHammerMoltenRecipe");

            Recipe made = Assert.Single(ObjectDB.instance.m_recipes, recipe => recipe.m_item == molten.GetComponent<ItemDrop>());
            Assert.Equal("Wood:3,Stone:2", Costs(made.m_resources));
            // The repair station must be the workbench.
            Assert.Equal("piece_workbench", made.m_repairStation.name);
        }

        /// <summary>A window pane's packaged bump map is normal data: it goes onto a copy of the material as a linear texture.</summary>
        [Fact]
        public void PackagedBumpMapIsLinear()
        {
            BaseUnityPlugin plugin = Host.LoadPlugin();
            GameObject pane = new GameObject("Cube");
            Material glass = new Material(Shader.Find("Standard")) { name = "glass" };
            glass.SetTexture("_BumpMap", null);
            pane.AddComponent<MeshRenderer>().sharedMaterial = glass;

            // The file name and the key are passed; the key becomes part of the copied material's
            // name.
            Host.Call(plugin, "ApplyExternalBumpMapOnce", pane, "Cristal_BumpMap.png", "Mivorio_VentanasGlassBump");

            Material copy = pane.GetComponent<MeshRenderer>().sharedMaterial;
            // The material is copied rather than changed in place, and the copy's name is the
            // original's name, an underscore, then the key.
            Assert.Equal("glass_Mivorio_VentanasGlassBump", copy.name);
            // isDataSRGB false means the texture was created as linear data, which normal maps
            // need.
            Assert.False(copy.GetTexture("_BumpMap").isDataSRGB);
        }
    }
}
