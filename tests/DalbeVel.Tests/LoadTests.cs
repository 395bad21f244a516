/*
 * Checks the plug-in's life cycle and the build pieces it creates. The first test matches the
 * methods patched under the "dalbevel" Harmony id against the nested types that carry
 * HarmonyPatch. It then destroys the plug-in and expects no patches and no loaded asset bundles.
 * The second test checks that one piece from each loader group is registered with ZNetScene and
 * complete. The third builds a desk through CreateRuntimePieceFromBundle and measures its collider
 * against the model.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace DalbeVel.Tests
{
    public class LoadTests
    {
        /// <summary>Awake applies every patch and logs; destroying the component unpatches and unloads the bundles.</summary>
        [Fact]
        public void LoadsPatchesThenUnpatchesAndUnloadsOnDestroy()
        {
            BaseUnityPlugin plugin = Host.Start();
            Assert.Contains(Host.Log(), line => line.EndsWith("MeltaNex loaded."));
            // The count matches only when each patch class patches exactly one method; a class
            // that patches two methods, or none, breaks the equality.
            List<System.Reflection.MethodBase> patched = Harmony.GetAllPatchedMethods().Where(m => Harmony.GetPatchInfo(m).Owners.Contains("dalbevel")).ToList();
            int patchClasses = plugin.GetType().GetNestedTypes(System.Reflection.BindingFlags.NonPublic).Count(t => t.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            Assert.Equal(patchClasses, patched.Count);
            Assert.NotEmpty(Resources.FindObjectsOfTypeAll<AssetBundle>());

            // Object.Destroy takes effect at the end of the frame, so one step is needed before
            // checking.
            Object.Destroy(plugin);
            EngineLoop.Step(1);

            Assert.DoesNotContain(Harmony.GetAllPatchedMethods(), m => Harmony.GetPatchInfo(m).Owners.Contains("dalbevel"));
            Assert.Empty(Resources.FindObjectsOfTypeAll<AssetBundle>());
        }

        /// <summary>
        /// One piece name from each loader group; a loader that builds nothing leaves its name
        /// missing from _piecePrefabs.
        /// </summary>
        private static readonly string[] OnePiecePerLoader =
        {
            "Mivorio_WheatSack", "Mivorio_Wooden_ShortCrate", "Mivorio_Coffin_Broken", "Mivorio_Table_Feasting", "Mivorio_Sofa_Victorian_Left",
            "Mivorio_Stone_Throne", "Mivorio_Stone_Altar", "Mivorio_WoodenBucket_1", "Mivorio_Wooden_Ladles", "Mivorio_Web_Horizontal",
            "Mivorio_Stone_Pillar_Round_1", "Mivorio_MedievalBottle", "Mivorio_Clutter_1", "Mivorio_BoxWithRope_1", "Mivorio_Rope_1",
            "Mivorio_Rope_26_v1", "Mivorio_Hanging_FishingNet", "Mivorio_Tethered_Chain", "Mivorio_Wardrobe_2", "Mivorio_HayBale_Simple",
            "Mivorio_HildirSofa_Left", "Mivorio_Table_Center", "Mivorio_Stone_Tombs_1", "Mivorio_Pot_1", "Mivorio_Rug_3x2_v1",
            "Mivorio_Gnome_Red", "Mivorio_Table_Round", "Mivorio_OwlStatue_Bronze", "Mivorio_Skeleton_Prisoner_1", "Mivorio_Wooden_Dresser",
            "Mivorio_ShipCannon", "Mivorio_Iron_Bell", "Mivorio_Books_1", "Mivorio_Catel_1", "Mivorio_Window_3x1"
        };

        /// <summary>At ZNetScene.Awake every loader's group becomes registered, complete build pieces.</summary>
        [Fact]
        public void PackagedGroupsBecomeRegisteredBuildPieces()
        {
            BaseUnityPlugin plugin = Host.Start();
            List<GameObject> pieces = ((IEnumerable)Host.Field(plugin, "_piecePrefabs")).Cast<GameObject>().ToList();
            // Except leaves the names that no built piece has, so an empty result means every
            // listed piece exists.
            Assert.Empty(OnePiecePerLoader.Except(pieces.Select(prefab => prefab.name)));
            Assert.Contains(Host.Log(), line => line.StartsWith("[Info: MeltaNex] Build-piece visual audit passed for "));
            Dictionary<int, GameObject> named = (Dictionary<int, GameObject>)Host.Field(ZNetScene.instance, "m_namedPrefabs");
            foreach (GameObject prefab in pieces)
            {
                Assert.Contains(prefab, ZNetScene.instance.m_prefabs);
                // The piece must sit under the stable hash of its name, the key used for lookups,
                // and be the same object as in m_prefabs.
                Assert.Same(prefab, named[prefab.name.GetStableHashCode()]);
                Piece piece = prefab.GetComponent<Piece>();
                Assert.False(string.IsNullOrEmpty(piece.m_name), prefab.name);
                Assert.False(string.IsNullOrEmpty(piece.m_description), prefab.name);
                Assert.NotNull(piece.m_icon);
                Assert.NotNull(prefab.GetComponent<ZNetView>());
                Assert.NotEmpty(prefab.GetComponentsInChildren<Collider>(true));
            }
            // These boxes are measured while the prefab sits under the inactive container.
            foreach (string name in new[] { "Mivorio_Sofa_Victorian_Left", "Mivorio_Table_Feasting" })
            {
                Assert.NotEqual(Vector3.zero, pieces.Single(prefab => prefab.name == name).GetComponent<BoxCollider>().size);
            }
        }

        /// <summary>The office desk's box is the tabletop slab: it sits at the top of the model.</summary>
        [Fact]
        public void OfficeDeskSlabSitsAtTheTopOfItsModel()
        {
            BaseUnityPlugin plugin = Host.Start();
            // Builds a desk from the coffin model in _recuperacionBundle under the name
            // OfficeDesk_mivorio, then finds it in _piecePrefabs.
            Host.Call(plugin, "CreateRuntimePieceFromBundle", Host.Field(plugin, "_recuperacionBundle"), "Mivorio_Coffin_1_Model", "OfficeDesk_mivorio",
                "Office Desk", "A desk.", Piece.PieceCategory.Furniture, null, "Mivorio_DecorTemplate_Wood");
            GameObject desk = ((IEnumerable)Host.Field(plugin, "_piecePrefabs")).Cast<GameObject>().Single(prefab => prefab.name == "OfficeDesk_mivorio");
            BoxCollider slab = desk.GetComponents<BoxCollider>().Single();
            Bounds model = (Bounds)Host.Call(plugin.GetType(), "CalculateRendererBounds", desk.transform.Find("Mivorio_Coffin_1_Visual").gameObject);
            Assert.True(model.size.y > slab.size.y);
            // The slab's top, center.y plus half its height, must match the top of the model's
            // bounds to three decimals. For example, a model spanning y 0 to 1 with a 0.1 slab
            // puts the slab's center at 0.95.
            Assert.Equal(model.max.y, slab.center.y + slab.size.y * 0.5f, 3);
        }
    }
}
