/*
 * These tests drive the plugin's patched build menu and piece placement through the game's Player,
 * BuildUi and PieceTable. Each test first starts the host, then usually equips the Molten Hammer
 * and steps the engine loop so the patches can run. Private members are read and called through
 * Host's reflection helpers. Player's static debug flag is shared by all tests. Every test that
 * sets it puts it back to false in a finally block, so that a failed assertion cannot leave free
 * placement on for later tests.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using UnityEngine;
using Xunit;

namespace DalbeVel.Tests
{
    public class BuildMenuAndPlacementTests
    {
        /// <summary>
        /// The field is static, so SetValue takes null as its target.
        /// </summary>
        private static readonly FieldInfo DebugMode = typeof(Player).GetField("m_debugMode", BindingFlags.NonPublic | BindingFlags.Static);

        /// <summary>The Molten Hammer's table shows the six tags in BuildUi's first list, each
        /// with the repair tool first and then the pieces its category holds; the Hud and table
        /// updates run their patches on the newer game's types.</summary>
        [Fact]
        public void MoltenHammerMenuShowsSixTagsSortedByCategory()
        {
            BaseUnityPlugin plugin = Host.Start();
            Player player = EquipMoltenHammer();
            PieceTable table = player.GetBuildPieceTable();
            // This is BuildUi's first piece list, which the plugin has wrapped. Its tags are only
            // filled in after UpdateAvailableTags runs.
            IPieceList list = (IPieceList)((IList)Host.Field(BuildUi.instance, "m_pieceLists"))[0];

            list.UpdateAvailableTags(table);
            Assert.Equal(new[] { "Decor", "Furniture", "Lighting", "Building", "Nature", "Dungeon Decor" },
                Enumerable.Range(0, list.TagCount).Select(list.GetTagDisplayName));
            List<Piece> listed = new List<Piece>();
            for (int i = 0; i < list.TagCount; i++)
            {
                List<Piece> pieces = new List<Piece>();
                // The expected names above give the category order. For example, a piece listed
                // under the third tag (i = 2, "Lighting") must be classified as 2.
                list.GetAvailablePiecesWithTag(list.GetTagIdByIndex(i), table, pieces);
                Assert.True(pieces[0].m_repairPiece);
                Assert.All(pieces.Skip(1), piece => Assert.Equal(i, Host.Call(plugin.GetType(), "ClassifyMivorioBuildCategory", piece.name)));
                listed.AddRange(pieces.Skip(1));
            }
            // Distinct counts a piece only once even if several tags return it. An equal count
            // shows that no non-repair piece of the table is missing from every tag.
            Assert.Equal(table.m_availablePieces.Count(piece => !piece.m_repairPiece), listed.Distinct().Count());

            // Nothing is asserted here; the test fails only if the patched Hud or table update
            // throws.
            Host.Call(Hud.instance, "UpdateBuild", player, false);
            table.UpdateAvailable(player, false, false);
        }

        /// <summary>A spawn, or a change of debug mode, refreshes the player's available pieces.</summary>
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void SpawnOrDebugModeChangeRefreshesAvailablePieces(bool debugMode)
        {
            Host.Start();
            Player player = EquipMoltenHammer();
            PieceTable table = player.GetBuildPieceTable();
            Piece piece = table.m_availablePieces.First(available => !available.m_repairPiece);
            // The piece is disabled so that a real refresh of the available pieces must drop it. A
            // stale list would still contain it.
            piece.m_enabled = false;
            try
            {
                if (debugMode)
                {
                    DebugMode.SetValue(null, true);
                    // Turning on debug mode takes only one frame to be noticed. The spawn path
                    // below is given 200 frames to run its refresh.
                    EngineLoop.Step(1);
                }
                else
                {
                    player.OnSpawned();
                    EngineLoop.Step(200);
                }
                Assert.DoesNotContain(piece, table.m_availablePieces);
            }
            finally
            {
                DebugMode.SetValue(null, false);
            }
        }

        /// <summary>The wrapped list answers any other table as the game's own list does.</summary>
        [Fact]
        public void WrappedListAnswersOtherTablesAsBefore()
        {
            Host.Start();
            PieceTable table = Player.m_localPlayer.GetBuildPieceTable();
            IPieceList wrapped = (IPieceList)((IList)Host.Field(BuildUi.instance, "m_pieceLists"))[0];
            // The game's own list type, set up the same way, serves as the baseline for the
            // wrapped list.
            IPieceList plain = new CategoryPieceList();

            foreach (IPieceList list in new[] { wrapped, plain })
            {
                list.UpdateAvailableTags(table);
            }
            Assert.Equal(Answers(plain, table), Answers(wrapped, table));
            // This guards against passing by comparing two empty answer sets.
            Assert.NotEmpty(Answers(plain, table));
        }

        /// <summary>A rope's ghost is lifted clear of the ground, snaps an end to a pole's rope
        /// attach point, and in debug mode is placed for free; the three webs answer the Everything key.</summary>
        [Fact]
        public void RopeGhostLiftsSnapsAndPlacesFreeInDebugMode()
        {
            Host.Start();
            Player player = EquipMoltenHammer();
            Piece rope = Host.Prefab("Mivorio_Rope_1").GetComponent<Piece>();
            // The target lies one unit ahead of the origin at ground height, and the ghost's
            // lowest rendered point must not sink below y = 0.
            GameObject ghost = SelectAndAim(player, rope, new Vector3(0f, 0f, 1f));
            Assert.True(ghost.GetComponentInChildren<Renderer>().bounds.min.y >= 0f);

            GameObject pole = Object.Instantiate(Host.Prefab("Mivorio_WoodPole_WhitRope"), new Vector3(0f, 0f, 2f), Quaternion.identity);
            // One frame lets the new pole run its setup before its attach point is read.
            EngineLoop.Step(1);
            Vector3 attach = pole.transform.Find("Mivorio_SnapPoint_2_RopeAttach").position;
            List<Transform> ends = new List<Transform>();
            ghost.GetComponent<Piece>().GetSnapPoints(ends);
            // At least one snap point of the ghost must lie within 0.03 units of the pole's attach
            // point.
            Assert.Contains(ends, end => Vector3.Distance(end.position, attach) < 0.03f);

            int scraps = player.GetInventory().CountItems("$item_leatherscraps");
            DebugMode.SetValue(null, true);
            try
            {
                Assert.True((bool)Host.Call(player, "TryPlacePiece", rope));
            }
            finally
            {
                DebugMode.SetValue(null, false);
            }
            // The leather scrap count is unchanged, so nothing was paid. The no-cost flag is false
            // again, so it is only set around the placement.
            Assert.Equal(scraps, player.GetInventory().CountItems("$item_leatherscraps"));
            Assert.False((bool)Host.Field(player, "m_noPlacementCost"));

            Assert.All(new[] { "Mivorio_Web_Horizontal", "Mivorio_Web_Vertical", "Mivorio_Web_Tunnel" },
                web => Assert.Equal(GlobalKeys.Everything, Host.Prefab(web).GetComponent<Piece>().FreeBuildKey()));
            // The webs use the Everything key, while the rope uses the ordinary no-cost key.
            Assert.Equal(GlobalKeys.NoBuildCost, rope.FreeBuildKey());
        }

        /// <summary>A window's ghost keeps only its root box solid, and a window is left out of free
        /// placement in debug mode: its cost is paid.</summary>
        [Fact]
        public void WindowGhostKeepsRootBoxSolidAndWindowIsNotFree()
        {
            Host.Start();
            Player player = EquipMoltenHammer();
            Piece window = Host.Prefab("Mivorio_Window_3x1").GetComponent<Piece>();
            // The Cube child is added to the prefab, not to a copy, so the ghost built from it
            // carries a solid child collider that must be turned into a trigger.
            GameObject glass = new GameObject("Cube");
            glass.transform.SetParent(window.transform, false);
            glass.AddComponent<BoxCollider>();
            DebugMode.SetValue(null, true);
            try
            {
                GameObject ghost = SelectAndAim(player, window, new Vector3(0f, 0f, 1f));
                Assert.False(ghost.GetComponent<BoxCollider>().isTrigger);
                Assert.All(ghost.GetComponentsInChildren<Collider>(true).Where(collider => collider.gameObject != ghost), collider => Assert.True(collider.isTrigger));

                int crystal = player.GetInventory().CountItems("$item_crystal");
                Assert.True((bool)Host.Call(player, "TryPlacePiece", window));
                // The window still costs its crystal in debug mode. SelectAndAim gave twice its
                // cost, so the payment can succeed.
                Assert.Equal(crystal - 2, player.GetInventory().CountItems("$item_crystal"));
            }
            finally
            {
                DebugMode.SetValue(null, false);
            }
        }

        /// <summary>In debug mode the no-cost flag is put back after a placement that fails (aimed at the sky).</summary>
        [Fact]
        public void NoCostFlagRestoredAfterFailedPlacement()
        {
            Host.Start();
            Player player = EquipMoltenHammer();
            Piece rope = Host.Prefab("Mivorio_Rope_1").GetComponent<Piece>();
            // The aim point is one unit above the eye, so the ray meets nothing and the placement
            // fails.
            SelectAndAim(player, rope, player.GetEyePoint() + Vector3.up);
            DebugMode.SetValue(null, true);
            try
            {
                Assert.False((bool)Host.Call(player, "TryPlacePiece", rope));
            }
            finally
            {
                DebugMode.SetValue(null, false);
            }
            // The flag must be back to false even though TryPlacePiece returned false.
            Assert.False((bool)Host.Field(player, "m_noPlacementCost"));
        }

        private static Player EquipMoltenHammer()
        {
            Player player = Player.m_localPlayer;
            // AddItem puts one hammer in the inventory, and EquipItem equips the returned item.
            // One frame lets the build table take effect.
            player.EquipItem(player.GetInventory().AddItem(ObjectDB.instance.GetItemPrefab("Mivorio_MoltenHammer"), 1), false);
            EngineLoop.Step(1);
            return player;
        }

        /// <summary>Gives the piece's cost twice, selects it, aims at a point and steps frames until its ghost follows.</summary>
        private static GameObject SelectAndAim(Player player, Piece piece, Vector3 target)
        {
            foreach (Piece.Requirement requirement in piece.m_resources)
            {
                // Twice the cost is given, so that tests which really pay can still afford the
                // piece.
                player.GetInventory().AddItem(requirement.m_resItem.gameObject, requirement.m_amount * 2);
            }
            EngineLoop.Step(1);
            // SetSelected only succeeds if the piece belongs to the equipped hammer's table.
            Assert.True(player.GetBuildPieceTable().SetSelected(piece));
            Host.Call(player, "SetupPlacementGhost");
            player.m_lookDir = (target - player.GetEyePoint()).normalized;
            // Two frames let the ghost move to the new look direction before it is returned.
            EngineLoop.Step(2);
            return (GameObject)Host.Field(player, "m_placementGhost");
        }

        private static List<string> Answers(IPieceList list, PieceTable table)
        {
            // The first entry records the list's flags, so a difference in any of them also fails
            // the comparison.
            List<string> answers = new List<string> { list.ShowTags + " " + list.CanCustomizeTags + " " + list.TagSeparatorIndex };
            // Starting at -1 also queries tag id -1, which has no display name. With TagCount 2,
            // this gives ids -1, id0 and id1, plus the first entry: four answers.
            for (int i = -1; i < list.TagCount; i++)
            {
                int tagId = i < 0 ? -1 : list.GetTagIdByIndex(i);
                List<Piece> pieces = new List<Piece>();
                list.GetAvailablePiecesWithTag(tagId, table, pieces);
                answers.Add(tagId + " " + (i < 0 ? "" : list.GetTagDisplayName(i)) + ": " + string.Join(",", pieces.Select(piece => piece.name)));
            }
            return answers;
        }
    }
}
