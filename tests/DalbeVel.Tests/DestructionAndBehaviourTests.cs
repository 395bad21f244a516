using System;
using System.Linq;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

namespace DalbeVel.Tests
{
    public class DestructionAndBehaviourTests
    {
        private static readonly Vector3 Spot = new Vector3(50f, 0f, 50f);

        // Places a registered prefab as the game's ZNetScene would.
        private static GameObject Place(string prefab, Vector3 position, Quaternion rotation) =>
            Object.Instantiate(Host.Prefab(prefab), position, rotation);

        // The names of the effect objects that destroying the placed piece creates.
        private static string[] DestroyedEffects(GameObject placed)
        {
            TimedDestruction[] before = Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None);
            placed.GetComponent<WearNTear>().Remove();
            return Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None).Except(before).Select(t => t.name).OrderBy(n => n).ToArray();
        }

        /// <summary>A window's glass children ("Cube…", from its model) are turned off before its fragments are made.</summary>
        [Fact]
        public void WindowGlassIsTurnedOffBeforeFragments()
        {
            Host.Start();
            GameObject window = Place("Mivorio_Window_3x1", Spot, Quaternion.identity);
            GameObject frame = window.GetComponentInChildren<MeshRenderer>().gameObject;
            GameObject glass = Object.Instantiate(frame, frame.transform.parent);
            glass.name = "Cube.001";

            Host.Call(window.GetComponent<WearNTear>(), "RPC_CreateFragments", 0L);

            Assert.False(glass.activeSelf);
            string[] fragments = Object.FindObjectsByType<TimedDestruction>(FindObjectsSortMode.None).Select(t => t.name).ToArray();
            Assert.Contains(frame.name + "_fragment", fragments);
            Assert.DoesNotContain("Cube.001_fragment", fragments);
        }

        /// <summary>A listed metal piece is destroyed with one of its metal sounds and its other effects; the prefab's list is left whole.</summary>
        [Fact]
        public void ListedMetalPieceIsDestroyedWithOneMetalSound()
        {
            Host.Start();
            string[] effects = DestroyedEffects(Place("Mivorio_Iron_Bell", Spot, Quaternion.identity));

            Assert.Single(effects, n => n.StartsWith("sfx_metal_blocked"));
            Assert.Contains("vfx_SawDust(Clone)", effects);
            Assert.Equal(2, effects.Length);
            Assert.Equal(3, Host.Prefab("Mivorio_Iron_Bell").GetComponent<WearNTear>().m_destroyedEffect.m_effectPrefabs.Length);
        }

        /// <summary>Placed pieces are destroyed with the effects the configure pass gave them: scaled, borrowed or mixed.</summary>
        [Theory]
        [InlineData("Mivorio_MedievalBottle", "sfx_rock_destroyed_MivorioScaled23(Clone)", "vfx_RockDestroyed_MivorioScaled23(Clone)")]
        [InlineData("Mivorio_Vase", "sfx_wood_destroyed(Clone)", "vfx_SawDust(Clone)")]
        [InlineData("Mivorio_Window_3x1", "sfx_wood_destroyed(Clone)", "vfx_RockDestroyed(Clone)")]
        public void PiecesKeepTheirConfiguredDestroyEffects(string prefab, string sound, string visual)
        {
            Host.Start();
            Assert.Equal(new[] { sound, visual }, DestroyedEffects(Place(prefab, Spot, Quaternion.identity)));
        }

        /// <summary>A placed pot sways in the open, not under a roof, and drops its material copies when destroyed.</summary>
        [Theory]
        [InlineData(false, 40f)]
        [InlineData(true, 0f)]
        public void PlacedPotSwaysUnlessRoofed(bool roofed, float sway)
        {
            Host.Start();
            GameObject pot = Place("Mivorio_Pot_1", Spot, Quaternion.identity);
            if (roofed)
            {
                Place("wood_floor", Spot + Vector3.up * 2.5f, Quaternion.identity);
            }
            EngineLoop.Step(300);

            Material[] materials = pot.GetComponentsInChildren<Renderer>().SelectMany(r => r.materials).ToArray();
            Assert.All(materials, m => Assert.Equal(sway, m.GetFloat("_SwayDistance")));

            Object.Destroy(pot);
            EngineLoop.Step(1);
            Assert.All(materials, m => Assert.True(m == null));
        }

        /// <summary>Placed wall art is held off the wall (painting) or set into it (sign), and stays put with no wall within reach.</summary>
        [Theory]
        [InlineData("Mivorio_Painting_Meadows", true, -0.13f)]
        [InlineData("Mivorio_Catel_1", true, 0.08f)]
        [InlineData("Mivorio_Painting_Meadows", false, 0f)]
        [InlineData("Mivorio_Catel_1", false, 0f)]
        public void PlacedWallArtStandsOffItsWall(string prefab, bool wall, float offsetTowardWall)
        {
            Host.Start();
            // The wall's thin side faces -Z (its "|-" face); the art hangs 0.1 in front of it.
            if (wall)
            {
                Place("woodwall", Spot + new Vector3(0f, -1f, 0.3f), Quaternion.identity);
            }
            GameObject art = Place(prefab, Spot, Quaternion.identity);
            // The art's model is a thin board facing Z, as the real model is (the placeholder is a cube).
            art.GetComponentInChildren<MeshFilter>().transform.localScale = new Vector3(1f, 1f, 0.05f);
            EngineLoop.Step(70);

            Transform visual = art.transform.GetChild(0);
            Assert.Equal(offsetTowardWall, visual.localPosition.z, 3);
            Assert.Equal(0f, visual.localPosition.x, 3);
        }

        /// <summary>An exception inside ItemStand.DropItem is logged and does not leave the game's call.</summary>
        [Fact]
        public void ItemStandDropItemExceptionIsLoggedAndSwallowed()
        {
            Host.Start();
            ItemStand stand = new GameObject("itemstand").AddComponent<ItemStand>();
            stand.SetAttachedItemForTest("NoLongerAnItem");

            string log = Host.ConsoleOf(() => Assert.True(stand.Interact(null, false, false)));

            Assert.Contains("[DalbeVel] Swallowed ItemStand.DropItem exception", log);
        }
    }
}
