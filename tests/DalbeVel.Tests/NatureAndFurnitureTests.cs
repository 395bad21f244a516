using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;
using Xunit;

namespace DalbeVel.Tests
{
    public class NatureAndFurnitureTests
    {
        private static readonly string[] HildirPieces = { "Mivorio_HildirSofa_Left", "Mivorio_HildirSofa_Right", "Mivorio_Table_Hildir" };

        private static List<GameObject> MoltenTable() =>
            ObjectDB.instance.GetItemPrefab("Mivorio_MoltenHammer").GetComponent<ItemDrop>().m_itemData.m_shared.m_buildPieces.m_pieces;

        private static readonly (string Sapling, string Seed)[] Saplings =
        {
            ("Mivorio_Palm_Sappling_1", "Mivorio_Palm_Seed"), ("Mivorio_Palm_sappling_4", "Mivorio_Palm_Seed"),
            ("Mivorio_Dead_Tree_Sappling", "Mivorio_Dead_Tree_Seed"), ("Mivorio_Sakura_Tree_Sappling", "Mivorio_Sakura_Tree_Seed"),
            ("Mivorio_Willow_Tree_Sappling_2", "Mivorio_Willow_Tree_Seed"), ("Mivorio_Swamp_Tree_1_Sappling", "Mivorio_Swamp_Tree_Seed"),
            ("Mivorio_Willow_Tree_1_Sappling", "Mivorio_Willow_Tree_Seed")
        };

        /// <summary>Each sapling is in the Molten Hammer's table, costs its seed and grows into its own tree,
        /// whose stump, log and half log are its own and which drops that seed; the seeds are ObjectDB items;
        /// the second willow grows at its fixed scale; the jungle foliage is in the table.</summary>
        [Fact]
        public void SaplingsGrowIntoTheirOwnTreesAndSeeds()
        {
            BaseUnityPlugin plugin = Host.Start();
            List<GameObject> own = (List<GameObject>)Host.Field(plugin, "_loadedPrefabs");
            foreach ((string sapling, string seed) in Saplings)
            {
                GameObject saplingPrefab = Host.Prefab(sapling);
                GameObject seedPrefab = ObjectDB.instance.GetItemPrefab(seed.GetStableHashCode());
                Assert.Contains(saplingPrefab, MoltenTable());
                Assert.Contains(seedPrefab, ObjectDB.instance.m_items);
                Assert.Same(seedPrefab, saplingPrefab.GetComponent<Piece>().m_resources.Single().m_resItem.gameObject);

                Plant plant = saplingPrefab.GetComponent<Plant>();
                TreeBase tree = plant.m_grownPrefabs.Single().GetComponent<TreeBase>();
                Assert.Contains(tree.gameObject, own);
                Assert.Contains(tree.m_stubPrefab, own);
                Assert.Contains(tree.m_logPrefab, own);
                Assert.Contains(tree.m_logPrefab.GetComponent<TreeLog>().m_subLogPrefab, own);
                Assert.Contains(seedPrefab, tree.m_dropWhenDestroyed.m_drops.Select(drop => drop.m_item));
                Assert.Equal(sapling == "Mivorio_Willow_Tree_Sappling_2", plant.m_minScale == 1.4f && plant.m_maxScale == 1.4f);
            }
            Assert.Equal(10, MoltenTable().Count(p => p.name.StartsWith("Mivorio_Jungle_Foliage_")));
            // The palm's half log is shortened with its mesh, its capsule with it: half the full log's length.
            Assert.Equal(0.5f, CapsuleLength(Host.Prefab("Mivorio_Palm_Log_Half").transform.Find("log").GetComponent<CapsuleCollider>())
                / CapsuleLength(Host.Prefab("Mivorio_Palm_Log").transform.Find("log").GetComponent<CapsuleCollider>()), 3);
        }

        private static float CapsuleLength(CapsuleCollider capsule) => capsule.height * Mathf.Abs(capsule.transform.lossyScale[capsule.direction]);

        private static GameObject MeshChild(GameObject parent, string name, Bounds meshBounds, float scale)
        {
            GameObject child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            child.transform.localScale = Vector3.one * scale;
            child.AddComponent<MeshFilter>().sharedMesh = new Mesh { bounds = meshBounds };
            child.AddComponent<MeshRenderer>();
            return child;
        }

        /// <summary>On a slot that carries a scale, a swapped log's capsule and sub-log points and a trunk's capsule
        /// keep the model's world size: the slot's scale is applied once.</summary>
        [Fact]
        public void TreeCapsulesKeepTheModelsWorldSizeOnAScaledSlot()
        {
            BaseUnityPlugin plugin = Host.LoadPlugin();
            GameObject logModel = new GameObject("LogModel");
            MeshChild(logModel, "Mesh", new Bounds(Vector3.zero, new Vector3(2f, 0.4f, 0.4f)), 2f);
            GameObject log = new GameObject("TreeLogRoot");
            GameObject logSlot = MeshChild(log, "log", new Bounds(Vector3.zero, Vector3.one), 1f);
            CapsuleCollider logCapsule = logSlot.AddComponent<CapsuleCollider>();
            Transform[] points = Enumerable.Range(0, 3).Select(i => new GameObject("point").transform).ToArray();
            log.AddComponent<TreeLog>().m_subLogPoints = points;

            Host.Call(plugin, "SwapTreeLogMeshChild", log, "log", logModel);
            Assert.Equal(0, logCapsule.direction);
            Assert.Equal(4f, CapsuleLength(logCapsule), 3);
            Assert.Equal(0.4f, logCapsule.radius * 2f, 3);
            Assert.Equal(new[] { -1f, 0f, 1f }, points.Select(p => (float)Math.Round(p.position.x, 3)));

            GameObject tree = new GameObject("Tree");
            GameObject trunk = MeshChild(tree, "trunk", new Bounds(new Vector3(0f, 5f, 0f), new Vector3(2f, 10f, 2f)), 2f);
            Host.Call(plugin, "ApplyTrunkOnlyTreeCollider", tree, "trunk", new GameObject("TreeModel"), 0.25f, 1f);
            CapsuleCollider trunkCapsule = trunk.GetComponent<CapsuleCollider>();
            Assert.Equal(20f, CapsuleLength(trunkCapsule), 3);
            Assert.Equal(0.5f, trunkCapsule.radius * 2f, 3);
            Assert.Equal(10f, trunk.transform.TransformPoint(trunkCapsule.center).y, 3);
        }

        /// <summary>The Hildir sofas (sittable) and table, and the Dvergr crate made from dvergrprops_crate,
        /// are in the Molten Hammer's table.</summary>
        [Fact]
        public void HildirFurnitureAndDvergrCrateAreInTheMoltenHammersTable()
        {
            Host.Start();
            List<GameObject> table = MoltenTable();
            foreach (string name in HildirPieces.Append("Mivorio_DvergrCrate"))
            {
                Assert.Contains(Host.Prefab(name), table);
            }
            Assert.NotNull(Host.Prefab("Mivorio_HildirSofa_Left").GetComponentInChildren<Chair>(true));
            Assert.NotNull(Host.Prefab("Mivorio_HildirSofa_Right").GetComponentInChildren<Chair>(true));
            GameObject crate = Host.Prefab("Mivorio_DvergrCrate");
            Assert.Equal("Dvergr Crate", crate.GetComponent<Piece>().m_name);
            Assert.Null(crate.GetComponent<HoverText>());
            Assert.Empty(crate.GetComponentsInChildren<DropOnDestroyed>(true));
        }

        /// <summary>When the packaged Hildir pieces are missing, the ZoneSystem.Start retry makes them from the
        /// Hildir_camp location through its soft reference (held, then released on unload); with the camp
        /// missing it runs its 30 tries out without error.</summary>
        [Theory]
        [InlineData(true)]
        [InlineData(false)]
        public void HildirCampRetryMakesThePiecesOrRunsOut(bool campPresent)
        {
            BaseUnityPlugin plugin = Host.Start();
            List<ZoneSystem.ZoneLocation> locations = ZoneSystem.instance.m_locations;
            ZoneSystem.ZoneLocation campLocation = locations.Single(l => l.m_name == "Hildir_camp");
            if (!campPresent) locations.Clear();
            foreach (string list in new[] { "_loadedPrefabs", "_piecePrefabs" })
                ((List<GameObject>)Host.Field(plugin, list)).RemoveAll(p => HildirPieces.Contains(p.name));
            ZNetScene.instance.m_prefabs.RemoveAll(p => HildirPieces.Contains(p.name));
            MoltenTable().RemoveAll(p => HildirPieces.Contains(p.name));
            foreach (string name in HildirPieces)
                ((IDictionary)Host.Field(ZNetScene.instance, "m_namedPrefabs")).Remove(name.GetStableHashCode());

            // The game's ZoneSystem.Start (patched) starts the retry; it tries once a frame. Once the 30 tries
            // have run out, a camp that turns up later is no longer looked for.
            string console = Host.ConsoleOf(() =>
            {
                Host.Call(ZoneSystem.instance, "Start");
                EngineLoop.Step(campPresent ? 1 : 30);
                if (!campPresent)
                {
                    locations.Add(campLocation);
                    EngineLoop.Step(5);
                }
            });
            Assert.DoesNotContain(console.Split('\n'), line => line.StartsWith("Exception: ") || line.StartsWith("Error: ") || line.StartsWith("[Error"));

            Assert.Equal(campPresent ? 1 : 0, campLocation.m_prefab.HoldCount);
            foreach (string name in HildirPieces)
            {
                GameObject piece = Host.Prefab(name);
                Assert.Equal(campPresent, piece != null && MoltenTable().Contains(piece) && piece.transform.Find(name + "_Visual") != null);
            }

            UnityEngine.Object.Destroy(plugin);
            EngineLoop.Step(1);
            Assert.Equal(0, campLocation.m_prefab.HoldCount);
        }
    }
}
