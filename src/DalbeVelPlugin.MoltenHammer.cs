/*
 * Adds a second molten hammer item by cloning the vanilla Hammer prefab, replacing its model, and
 * giving it its own build table, fixed recipe and entries in ObjectDB and ZNetScene, then points
 * the game's HammerMolten at that same table. SetupMivorioMoltenHammer needs ObjectDB and the
 * vanilla Hammer to be loaded and returns early otherwise, so it can be run again on a later pass;
 * the clone is kept in _mivorioMoltenHammer and reused, and each list addition is guarded by a
 * name check. Around this are helpers that match pieces by prefab name and read or write the
 * player's debug and no-cost flags through reflection. Other helpers place snap points on
 * fishing-net and wood-pole prefabs from measured mesh geometry.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Draws a 32x32 sprite on the first call and caches it in _vanillaWebIcon, so later calls
        /// return the same sprite. HideAndDontSave keeps the texture and sprite out of the
        /// hierarchy and out of scene saves.
        /// </summary>
        private Sprite GetVanillaWebIcon()
        {
            if (_vanillaWebIcon != null)
            {
                return _vanillaWebIcon;
            }

            Texture2D texture = new Texture2D(32, 32, TextureFormat.RGBA32, false);
            Color transparent = new Color(0f, 0f, 0f, 0f);
            Color pale = new Color(0.85f, 0.9f, 0.95f, 1f);

            for (int y = 0; y < 32; y++)
            {
                for (int x = 0; x < 32; x++)
                {
                    // A pixel is lit on the middle column or row, on either diagonal, or where
                    // both coordinates are multiples of 8. For example, (24,8) is lit through the
                    // grid rule, (8,23) is lit through the anti-diagonal because 31-23=8, and
                    // (8,20) is transparent.
                    bool strand = x == 16 || y == 16 || x == y || x == 31 - y || x % 8 == 0 && y % 8 == 0;
                    texture.SetPixel(x, y, strand ? pale : transparent);
                }
            }

            // Apply sends the SetPixel changes to the GPU; without it the sprite would show the
            // texture's uninitialised contents.
            texture.Apply();
            texture.hideFlags = HideFlags.HideAndDontSave;
            _vanillaWebIcon = Sprite.Create(texture, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f));
            _vanillaWebIcon.hideFlags = HideFlags.HideAndDontSave;
            return _vanillaWebIcon;
        }

        /// <summary>
        /// Builds a new Requirement object for each entry, so editing the returned array does not
        /// change the source requirements. A null input gives an empty array rather than null.
        /// </summary>
        private static Piece.Requirement[] CloneRequirements(Piece.Requirement[] requirements)
        {
            if (requirements == null)
            {
                return new Piece.Requirement[0];
            }

            Piece.Requirement[] clone = new Piece.Requirement[requirements.Length];
            for (int i = 0; i < requirements.Length; i++)
            {
                Piece.Requirement source = requirements[i];
                clone[i] = new Piece.Requirement
                {
                    m_resItem = source.m_resItem,
                    m_amount = source.m_amount,
                    m_extraAmountOnlyOneIngredient = source.m_extraAmountOnlyOneIngredient,
                    m_amountPerLevel = source.m_amountPerLevel,
                    m_recover = source.m_recover
                };
            }
            return clone;
        }

        /// <summary>
        /// Compares the raw GameObject name with three exact names, ignoring case and without
        /// stripping a "(Clone)" suffix. A name such as "Mivorio_Web_Tunnel(Clone)" therefore does
        /// not match.
        /// </summary>
        private static bool IsMivorioVanillaWebPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null)
            {
                return false;
            }

            string name = piece.gameObject.name;
            return string.Equals(name, "Mivorio_Web_Horizontal", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Mivorio_Web_Tunnel", StringComparison.OrdinalIgnoreCase)
                || string.Equals(name, "Mivorio_Web_Vertical", StringComparison.OrdinalIgnoreCase);
        }

        private static bool IsMivorioPiece(Piece piece)
        {
            if (piece == null || piece.gameObject == null)
            {
                return false;
            }

            // The name is normalized first, so an instance named "rope_bal(Clone)" becomes
            // "rope_bal" and passes the ending test.
            string name = GetNormalizedPrefabName(piece);
            // Matches a name containing "_mivorio", starting with "mivorio_" or ending with
            // "_bal", ignoring case.
            return name.IndexOf("_mivorio", StringComparison.OrdinalIgnoreCase) >= 0
                || name.StartsWith("mivorio_", StringComparison.OrdinalIgnoreCase)
                || name.EndsWith("_bal", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Strips one trailing "(Clone)" and trims. For example, "mivorio_tunnel_web (Clone)"
        /// becomes "mivorio_tunnel_web".
        /// </summary>
        private static string GetNormalizedPrefabName(Piece piece)
        {
            if (piece == null || piece.gameObject == null)
            {
                return string.Empty;
            }

            string name = piece.gameObject.name;
            if (name.EndsWith("(Clone)", StringComparison.OrdinalIgnoreCase))
            {
                name = name.Substring(0, name.Length - "(Clone)".Length);
            }

            return name.Trim();
        }

        /// <summary>
        /// Reads m_debugMode with a null target, which treats it as a static field on Player. The
        /// result is false if the field can't be found or doesn't hold a bool.
        /// </summary>
        private static bool IsDebugModeActive()
        {
            FieldInfo debugMode = AccessTools.Field(typeof(Player), "m_debugMode");
            if (debugMode == null)
            {
                return false;
            }

            object value = debugMode.GetValue(null);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// A table counts as a molten hammer table if it is the same instance as one of three
        /// tables found by name, or if it lists a prefab named piece_repair_mivorio_molten. All
        /// three lookups and the scan run again on every call.
        /// </summary>
        private static bool IsMivorioHammerPieceTable(PieceTable pieceTable)
        {
            if (pieceTable == null || pieceTable.m_pieces == null)
            {
                return false;
            }

            // pieceTable is non-null at this point, so a null lookup result can never match it.
            PieceTable vanillaMolten = FindPieceTable("HammerMolten");
            if (pieceTable == vanillaMolten)
            {
                return true;
            }

            PieceTable mivorioMolten = FindPieceTable("Mivorio_MoltenHammer");
            if (pieceTable == mivorioMolten)
            {
                return true;
            }

            PieceTable moltenAlias = FindPieceTable("Molten");
            if (pieceTable == moltenAlias)
            {
                return true;
            }

            // This name test is exact apart from case, so a table entry named with a "(Clone)"
            // suffix would not match here.
            foreach (GameObject piece in pieceTable.m_pieces)
            {
                if (piece != null && string.Equals(piece.name, "piece_repair_mivorio_molten", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Checks three sources in order and returns true on the first that holds: the static debug
        /// flag, the result of NoCostCheat, then the m_noPlacementCost field. With a null player
        /// only the debug flag is checked. A member that reflection can't find is skipped rather
        /// than treated as an error.
        /// </summary>
        private static bool IsDebugOrNoCostActive(Player player)
        {
            if (IsDebugModeActive())
            {
                return true;
            }

            if (player != null)
            {
                MethodInfo noCost = AccessTools.Method(typeof(Player), "NoCostCheat");
                if (noCost != null)
                {
                    // NoCostCheat is invoked with no arguments; any non-bool result counts as
                    // false.
                    object value = noCost.Invoke(player, null);
                    if (value is bool && (bool)value)
                    {
                        return true;
                    }
                }
                FieldInfo noPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
                if (noPlacementCost != null)
                {
                    object value = noPlacementCost.GetValue(player);
                    if (value is bool && (bool)value)
                    {
                        return true;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when either the field or the player is missing, so callers can't tell a
        /// missing field from a cleared flag.
        /// </summary>
        private static bool GetNoPlacementCost(Player player)
        {
            FieldInfo noPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
            if (noPlacementCost == null || player == null)
            {
                return false;
            }

            object value = noPlacementCost.GetValue(player);
            return value is bool && (bool)value;
        }

        /// <summary>
        /// Calls the game's SetNoPlacementCost method when it can be found, and writes the
        /// m_noPlacementCost field directly only when it can't. A null player does nothing.
        /// </summary>
        private static void SetNoPlacementCost(Player player, bool value)
        {
            if (player == null)
            {
                return;
            }

            MethodInfo method = AccessTools.Method(typeof(Player), "SetNoPlacementCost");
            if (method != null)
            {
                method.Invoke(player, new object[] { value });
                return;
            }
            FieldInfo noPlacementCost = AccessTools.Field(typeof(Player), "m_noPlacementCost");
            if (noPlacementCost != null)
            {
                noPlacementCost.SetValue(player, value);
            }
        }

        /// <summary>
        /// Returns the cached config for this prefab name if there is one. Otherwise it creates and
        /// stores a default config: enabled, placed on the table named by _defaultPieceTable, using
        /// the piece's own category (or "Misc" if there is no Piece), with an empty station and
        /// empty requirements. The cache is keyed by name, so two prefabs with the same name share
        /// one config.
        /// </summary>
        private PieceConfig EnsurePieceConfig(GameObject prefab)
        {
            PieceConfig config;
            if (_pieceConfigs.TryGetValue(prefab.name, out config))
            {
                return config;
            }

            Piece piece = prefab.GetComponent<Piece>();
            config = new PieceConfig
            {
                Enabled = new FixedSetting<bool>(true),
                PieceTable = new FixedSetting<string>(_defaultPieceTable.Value),
                Category = new FixedSetting<string>(piece == null ? "Misc" : piece.m_category.ToString()),
                CraftingStation = new FixedSetting<string>(""),
                Requirements = new FixedSetting<string>("")
            };
            _pieceConfigs[prefab.name] = config;
            return config;
        }

        private void SetupMivorioMoltenHammer()
        {
            // The clone and its registrations all go into ObjectDB, so nothing is done until its
            // item list exists.
            if (ObjectDB.instance == null || ObjectDB.instance.m_items == null)
            {
                return;
            }

            // Looks for an existing copy in ObjectDB before cloning, so a repeated pass doesn't
            // make a second hammer.
            if (_mivorioMoltenHammer == null)
            {
                _mivorioMoltenHammer = FindObjectDBItemPrefab("Mivorio_MoltenHammer");
            }

            // The vanilla Hammer is needed both as the source of the clone and to check whether
            // the clone's piece table is still the vanilla one.
            ItemDrop vanilla = FindItem("Hammer");
            if (vanilla == null || vanilla.m_itemData == null || vanilla.m_itemData.m_shared == null)
            {
                Logger.LogWarning("Vanilla Hammer item not available yet; Mivorio_MoltenHammer setup deferred to a later pass.");
                return;
            }

            // The source is switched off before Instantiate so the copy starts inactive and its
            // components don't wake up before it is renamed and parented. The finally block
            // restores the source's previous active state even if Instantiate throws.
            if (_mivorioMoltenHammer == null)
            {
                GameObject sourcePrefab = vanilla.gameObject;
                bool wasActive = sourcePrefab.activeSelf;
                sourcePrefab.SetActive(false);
                try
                {
                    _mivorioMoltenHammer = Instantiate(sourcePrefab);
                }
                finally
                {
                    sourcePrefab.SetActive(wasActive);
                }

                _mivorioMoltenHammer.name = "Mivorio_MoltenHammer";
                if (_runtimePrefabContainer == null)
                {
                    // The holder object stays inactive and survives scene loads, so the clone
                    // remains inactive in the hierarchy even after its own SetActive(true).
                    _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
                    _runtimePrefabContainer.SetActive(false);
                    DontDestroyOnLoad(_runtimePrefabContainer);
                }
                _mivorioMoltenHammer.transform.SetParent(_runtimePrefabContainer.transform, false);
                _mivorioMoltenHammer.SetActive(true);
                SwapMivorioMoltenHammerModel(_mivorioMoltenHammer);
            }

            ItemDrop item = _mivorioMoltenHammer.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                Logger.LogWarning("Mivorio_MoltenHammer clone has no usable ItemDrop.");
                return;
            }

            // The item data now refers to the clone as its drop prefab rather than to the vanilla
            // Hammer it was copied from.
            item.m_itemData.m_dropPrefab = _mivorioMoltenHammer;
            // The display name is always overwritten here, unlike in SetupHammerMolten, which
            // fills in the name only when it is empty.
            item.m_itemData.m_shared.m_name = "Molten Hammer";
            if (!ContainsPrefab(_itemPrefabs, "Mivorio_MoltenHammer"))
            {
                _itemPrefabs.Add(_mivorioMoltenHammer);
            }
            string dir = Path.GetDirectoryName(Info.Location);
            // Loads hammerMoltenIco.png from the plugin's folder and passes the previously loaded
            // icon along. If no sprite comes back, the existing m_icons are left as they are.
            Sprite iconSprite = LoadPackagedIcon(dir, "hammerMoltenIco.png", "Mivorio_MoltenHammer_Icon", _mivorioMoltenHammerIcon);
            if (iconSprite != null)
            {
                _mivorioMoltenHammerIcon = iconSprite;
                item.m_itemData.m_shared.m_icons = new Sprite[] { iconSprite };
            }

            // If the clone has no PieceTable, or its table is the very one the vanilla Hammer
            // builds from, a new component is added. This keeps later edits out of the vanilla
            // Hammer's build menu.
            PieceTable table = _mivorioMoltenHammer.GetComponent<PieceTable>();
            if (table == null || table == vanilla.m_itemData.m_shared.m_buildPieces)
            {
                table = _mivorioMoltenHammer.AddComponent<PieceTable>();
            }
            InitPieceTable(table);
            item.m_itemData.m_shared.m_buildPieces = table;
            // The first icon, or null if there is none, is passed on so the repair piece can be
            // set up at the front of the table.
            Sprite itemIcon = null;
            Sprite[] iconSprites = item.m_itemData.m_shared.m_icons;
            if (iconSprites != null && iconSprites.Length > 0)
            {
                itemIcon = iconSprites[0];
            }
            EnsureRepairPieceFirst(table, itemIcon);
            // Each registry is checked by name before the clone is added, so repeated passes leave
            // one entry.
            if (!ContainsPrefab(ObjectDB.instance.m_items, "Mivorio_MoltenHammer"))
            {
                ObjectDB.instance.m_items.Add(_mivorioMoltenHammer);
            }
            RegisterItemPrefab(_mivorioMoltenHammer);
            RegisterLateZNetPrefab(_mivorioMoltenHammer);
            // Registers the hash of both the display name and the prefab name, so a lookup by
            // either string resolves to the clone.
            RegisterItemUnderAlias(_mivorioMoltenHammer, "Molten Hammer");
            RegisterItemUnderAlias(_mivorioMoltenHammer, "Mivorio_MoltenHammer");
            // ZNetScene may not exist yet during early loading, in which case only the late
            // registration above covers it.
            if (ZNetScene.instance != null && !ContainsPrefab(ZNetScene.instance.m_prefabs, "Mivorio_MoltenHammer"))
            {
                ZNetScene.instance.m_prefabs.Add(_mivorioMoltenHammer);
            }
            AddMivorioMoltenHammerRecipe(item);
            ItemDrop vanillaMolten = FindItem("HammerMolten");
            if (vanillaMolten != null && vanillaMolten.m_itemData != null && vanillaMolten.m_itemData.m_shared != null)
            {
                // From here on HammerMolten and Mivorio_MoltenHammer share one table, so any
                // change to it shows up in both build menus.
                vanillaMolten.m_itemData.m_shared.m_buildPieces = table;
            }

            // -1 marks a missing piece list, which distinguishes it from an empty one in the log.
            int pieceCount = table.m_pieces == null ? -1 : table.m_pieces.Count;
            bool inZNet = ZNetScene.instance != null && FindZNetPrefab("Mivorio_MoltenHammer") != null;
            bool inObjectDB = FindObjectDBItemPrefab("Mivorio_MoltenHammer") != null;
            Logger.LogInfo("Mivorio_MoltenHammer ready. table pieces=" + pieceCount
                + " | inObjectDB=" + inObjectDB + " | inZNetScene=" + inZNet
                + " | ZNetScene.instance=" + (ZNetScene.instance != null)
                + " | hasZNetView=" + (_mivorioMoltenHammer.GetComponent<ZNetView>() != null));
        }

        /// <summary>
        /// Writes straight into ObjectDB's and ZNetScene's private hash dictionaries through
        /// reflection, replacing whatever was stored under that hash. A registry that is missing,
        /// or a field that can't be found, is skipped. A null item or an empty alias does nothing.
        /// </summary>
        private static void RegisterItemUnderAlias(GameObject item, string alias)
        {
            if (item == null || string.IsNullOrEmpty(alias))
            {
                return;
            }
            int hash = StringExtensionMethods.GetStableHashCode(alias);
            if (ObjectDB.instance != null)
            {
                FieldInfo itemByHashField = AccessTools.Field(typeof(ObjectDB), "m_itemByHash");
                if (itemByHashField != null)
                {
                    IDictionary table = itemByHashField.GetValue(ObjectDB.instance) as IDictionary;
                    if (table != null)
                    {
                        table[hash] = item;
                    }
                }
            }
            if (ZNetScene.instance != null)
            {
                FieldInfo namedPrefabsField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
                if (namedPrefabsField != null)
                {
                    IDictionary table = namedPrefabsField.GetValue(ZNetScene.instance) as IDictionary;
                    if (table != null)
                    {
                        table[hash] = item;
                    }
                }
            }
        }

        /// <summary>
        /// Removes every renderer object under the "attach" child (or under the root if that child
        /// is absent) and remembers the pose and shader of the mesh renderers. It then places the
        /// bundle model at that pose, pushed 0.15 forward along local z, with its materials made
        /// opaque.
        /// </summary>
        private void SwapMivorioMoltenHammerModel(GameObject hammer)
        {
            Transform attach = hammer.transform.Find("attach");
            if (attach == null)
            {
                attach = hammer.transform;
            }
            Vector3 localPosition = Vector3.zero;
            Quaternion localRotation = Quaternion.identity;
            Vector3 localScale = Vector3.one;
            Shader vanillaMeshShader = null;
            foreach (Renderer renderer in attach.GetComponentsInChildren<Renderer>(true))
            {
                // Unity's overloaded null check also catches renderers whose object was already
                // destroyed earlier in this loop along with a parent.
                if (renderer == null)
                {
                    continue;
                }
                // Later mesh renderers overwrite earlier ones, so the pose and shader come from
                // the last mesh in hierarchy order. With no mesh renderer, the pose stays at zero,
                // identity and unit scale.
                bool isVisualMesh = renderer.GetComponent<MeshFilter>() != null || renderer is SkinnedMeshRenderer;
                if (isVisualMesh)
                {
                    localPosition = renderer.transform.localPosition;
                    localRotation = renderer.transform.localRotation;
                    localScale = renderer.transform.localScale;
                    if (renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null)
                    {
                        vanillaMeshShader = renderer.sharedMaterial.shader;
                    }
                }
                // Every renderer's object is destroyed, including renderers that aren't meshes,
                // once their data has been read.
                UnityEngine.Object.DestroyImmediate(renderer.gameObject);
            }

            // When the bundle or the asset is missing, the hammer is left with its old renderers
            // already removed.
            if (_recuperacionBundle == null)
            {
                Logger.LogWarning("Recuperacion bundle unavailable; Mivorio_MoltenHammer has no model.");
                return;
            }

            GameObject model = _recuperacionBundle.LoadAsset<GameObject>("Mivorio_MoltenHammer_Model");
            if (model == null)
            {
                Logger.LogWarning("Mivorio_MoltenHammer_Model not found in the Recuperacion bundle.");
                return;
            }

            GameObject visual = UnityEngine.Object.Instantiate(model, attach);
            visual.name = "Mivorio_MoltenHammer_Visual";
            Vector3 extraForward = new Vector3(0f, 0f, 0.15f);
            visual.transform.localPosition = localPosition + extraForward;
            visual.transform.localRotation = localRotation;
            visual.transform.localScale = localScale;
            // Uses the vanilla mesh shader if one was found, otherwise Custom/Piece, then
            // Standard; if all are missing, the model keeps its own shaders.
            Shader visibleMeshShader = vanillaMeshShader ?? FindCachedShader("Custom/Piece") ?? FindCachedShader("Standard");
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null)
                {
                    continue;
                }
                renderer.enabled = true;
                Material[] sharedMaterials = renderer.sharedMaterials;
                for (int materialIndex = 0; materialIndex < sharedMaterials.Length; materialIndex++)
                {
                    Material material = sharedMaterials[materialIndex];
                    if (material == null)
                    {
                        continue;
                    }
                    if (visibleMeshShader != null)
                    {
                        material.shader = visibleMeshShader;
                    }
                    // Any _Color alpha below 0.99 is raised to 1 while RGB is kept, so a colour of
                    // alpha 0.5 becomes fully opaque.
                    if (material.HasProperty("_Color"))
                    {
                        Color color = material.GetColor("_Color");
                        if (color.a < 0.99f)
                        {
                            material.SetColor("_Color", new Color(color.r, color.g, color.b, 1f));
                        }
                    }
                }
                renderer.sharedMaterials = sharedMaterials;
            }
        }

        /// <summary>
        /// Scans the recipes once to find both the clone's recipe and the vanilla Hammer's; for
        /// each, the last match in the list wins. Requirements are always Wood 3 and Stone 2, each
        /// +1 per level, while amount, stations and quality settings come from the Hammer's recipe
        /// when there is one.
        /// </summary>
        private void AddMivorioMoltenHammerRecipe(ItemDrop item)
        {
            if (ObjectDB.instance == null || ObjectDB.instance.m_recipes == null || item == null)
            {
                return;
            }

            Recipe mivorioRecipe = null;
            Recipe vanillaRecipe = null;
            ItemDrop hammer = FindItem("Hammer");
            foreach (Recipe recipe in ObjectDB.instance.m_recipes)
            {
                if (recipe == null)
                {
                    continue;
                }
                if (recipe.m_item == item)
                {
                    mivorioRecipe = recipe;
                }
                if (hammer != null && recipe.m_item == hammer)
                {
                    vanillaRecipe = recipe;
                }
            }

            ItemDrop wood = FindItem("Wood");
            ItemDrop stone = FindItem("Stone");
            // If Wood or Stone can't be found, the method returns before a recipe is created or
            // changed.
            if (wood == null || stone == null)
            {
                return;
            }
            Piece.Requirement[] requirements = new[]
            {
                new Piece.Requirement { m_resItem = wood, m_amount = 3, m_amountPerLevel = 1, m_recover = true },
                new Piece.Requirement { m_resItem = stone, m_amount = 2, m_amountPerLevel = 1, m_recover = true }
            };

            // The recipe is created and added only once; later calls update the same object in
            // place.
            if (mivorioRecipe == null)
            {
                mivorioRecipe = ScriptableObject.CreateInstance<Recipe>();
                mivorioRecipe.name = "Recipe_Mivorio_MoltenHammer";
                mivorioRecipe.m_item = item;
                ObjectDB.instance.m_recipes.Add(mivorioRecipe);
            }

            mivorioRecipe.m_amount = vanillaRecipe != null ? vanillaRecipe.m_amount : 1;
            mivorioRecipe.m_enabled = true;
            mivorioRecipe.m_resources = requirements;
            mivorioRecipe.m_craftingStation = vanillaRecipe != null ? vanillaRecipe.m_craftingStation : null;
            // Without a vanilla recipe, the crafting station stays null while repair falls back to
            // piece_workbench, and the minimum level falls back to 1.
            mivorioRecipe.m_repairStation = vanillaRecipe != null ? vanillaRecipe.m_repairStation : FindStation("piece_workbench");
            mivorioRecipe.m_minStationLevel = vanillaRecipe != null ? vanillaRecipe.m_minStationLevel : 1;
            mivorioRecipe.m_requireOnlyOneIngredient = vanillaRecipe != null && vanillaRecipe.m_requireOnlyOneIngredient;
            mivorioRecipe.m_qualityResultAmountMultiplier = vanillaRecipe != null ? vanillaRecipe.m_qualityResultAmountMultiplier : 1f;
            Logger.LogInfo("Configured Mivorio_MoltenHammer recipe: fixed Wood:3,Stone:2 (+1/+1 per upgrade level), repair/upgrade station behavior still mirrors the vanilla Hammer.");
        }

        /// <summary>
        /// Prepares the game's own HammerMolten: it fixes the drop prefab, fills in a missing name,
        /// copies the Hammer's progression, makes sure there is an initialised build table with the
        /// repair piece first, and registers the item and its alias. If the clone setup has already
        /// run, m_buildPieces is the shared table, so the else branch reinitialises that shared
        /// table.
        /// </summary>
        private void SetupHammerMolten()
        {
            GameObject hammer = FindObjectDBItemPrefab("HammerMolten");
            if (hammer == null)
            {
                Logger.LogWarning("HammerMolten item prefab was not found in ObjectDB.");
                return;
            }

            ItemDrop item = hammer.GetComponent<ItemDrop>();
            if (item == null || item.m_itemData == null || item.m_itemData.m_shared == null)
            {
                Logger.LogWarning("HammerMolten has no ItemDrop data.");
                return;
            }

            item.m_itemData.m_dropPrefab = hammer;
            if (string.IsNullOrEmpty(item.m_itemData.m_shared.m_name))
            {
                item.m_itemData.m_shared.m_name = "Molten Hammer";
            }
            CopyVanillaHammerProgression(item);
            // A new PieceTable is created only when the item has none; an existing component on
            // the prefab is reused before one is added.
            if (item.m_itemData.m_shared.m_buildPieces == null)
            {
                PieceTable table = hammer.GetComponent<PieceTable>();
                if (table == null)
                {
                    table = hammer.AddComponent<PieceTable>();
                }
                InitPieceTable(table);
                item.m_itemData.m_shared.m_buildPieces = table;
                Logger.LogInfo("Created PieceTable for HammerMolten.");
            }
            else
            {
                InitPieceTable(item.m_itemData.m_shared.m_buildPieces);
            }
            Sprite itemIcon = null;
            Sprite[] iconSprites = item.m_itemData.m_shared.m_icons;
            if (iconSprites != null && iconSprites.Length > 0)
            {
                itemIcon = iconSprites[0];
            }
            EnsureRepairPieceFirst(item.m_itemData.m_shared.m_buildPieces, itemIcon);
            RegisterItemPrefab(hammer);
            EnsureMoltenAlias(hammer);
        }

        /// <summary>
        /// The snap point defaults to the top centre of the renderer bounds. It uses the centre of
        /// the Metal_7 material's geometry when that can be measured, and otherwise the top of the
        /// visible mesh. Existing direct snap points are cleared first, so exactly one is created
        /// at index 0.
        /// </summary>
        private void AddFishingNetAttachmentSnapPoint(string prefabName)
        {
            GameObject prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            Bounds bounds = CalculateLocalRendererBounds(prefab);
            Vector3 endpoint = new Vector3(bounds.center.x, bounds.max.y, bounds.center.z);
            Bounds metal7EndBounds;
            if (TryCalculateNamedMaterialLocalBounds(prefab, "Metal_7", out metal7EndBounds))
            {
                endpoint = metal7EndBounds.center;
            }
            else
            {
                Vector3 visibleEndpoint;
                if (TryCalculateVisibleTopEndpoint(prefab, out visibleEndpoint))
                {
                    endpoint = visibleEndpoint;
                }
            }
            ClearDirectSnapPoints(prefab);
            CreateDirectSnapPoint(prefab, 0, endpoint);
            if (_logChanges.Value)
            {
                Logger.LogInfo("Added a fishing-net attachment-ring snap point to " + prefabName + " at local " + endpoint + ".");
            }
        }

        /// <summary>
        /// Gathers every vertex of the readable meshes in the root's local space and takes a top
        /// slice of thickness max(0.04, 8% of the height). The endpoint's x and z come from the
        /// centre of that slice, and its y from the overall top. For example, a height of 2 gives a
        /// slice of 0.16, while a height of 0.3 gives 0.024, which is raised to 0.04. Meshes that
        /// aren't readable are skipped, and if no vertex is found the method returns false with a
        /// zero endpoint.
        /// </summary>
        private static bool TryCalculateVisibleTopEndpoint(GameObject root, out Vector3 endpoint)
        {
            List<Vector3> points = new List<Vector3>();
            foreach (MeshFilter filter in root.GetComponentsInChildren<MeshFilter>(true))
            {
                Mesh mesh = filter == null ? null : filter.sharedMesh;
                if (mesh == null || !mesh.isReadable)
                {
                    continue;
                }
                Vector3[] vertices = mesh.vertices;
                for (int index = 0; index < vertices.Length; index++)
                {
                    // Each vertex goes from mesh space to world space and then into the root's
                    // space, so offsets, rotations and scales of child objects are included.
                    points.Add(root.transform.InverseTransformPoint(filter.transform.TransformPoint(vertices[index])));
                }
            }
            if (points.Count == 0)
            {
                endpoint = Vector3.zero;
                return false;
            }

            Bounds all = new Bounds(points[0], Vector3.zero);
            for (int index = 1; index < points.Count; index++)
            {
                all.Encapsulate(points[index]);
            }
            float band = Mathf.Max(0.04f, all.size.y * 0.08f);
            float minY = all.max.y - band;
            bool initialized = false;
            Bounds endBand = new Bounds(Vector3.zero, Vector3.zero);
            foreach (Vector3 point in points)
            {
                if (point.y < minY)
                {
                    continue;
                }
                if (!initialized)
                {
                    endBand = new Bounds(point, Vector3.zero);
                    initialized = true;
                }
                else
                {
                    endBand.Encapsulate(point);
                }
            }
            endpoint = initialized
                ? new Vector3(endBand.center.x, all.max.y, endBand.center.z)
                : new Vector3(all.center.x, all.max.y, all.center.z);
            return true;
        }

        /// <summary>
        /// Creates three snap points: the base at the origin height, the top of the renderer
        /// bounds, and a rope point. The rope point comes from the
        /// WoodPole_WhitRope_Empty_RopeAttach marker if there is one. Otherwise its height is the
        /// centre of the "rope" material's geometry and its x and z come from the WoodPoleLog4
        /// geometry or the bounds centre.
        /// </summary>
        private void AddWoodPoleStructuralAndRopeSnapPoints(string prefabName)
        {
            GameObject prefab = FindLoadedPrefab(prefabName);
            if (prefab == null)
            {
                return;
            }

            Bounds bounds = CalculateLocalRendererBounds(prefab);
            Vector3 ropePoint;
            bool measuredFromUserMarker = false;
            Transform ropeAttach = null;
            foreach (Transform transform in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (string.Equals(transform.name, "WoodPole_WhitRope_Empty_RopeAttach", StringComparison.OrdinalIgnoreCase))
                {
                    ropeAttach = transform;
                    break;
                }
            }

            if (ropeAttach != null)
            {
                ropePoint = prefab.transform.InverseTransformPoint(ropeAttach.position);
                measuredFromUserMarker = true;
            }
            else
            {
                Bounds ropeSubmeshBounds;
                if (!TryCalculateNamedMaterialLocalBounds(prefab, "rope", out ropeSubmeshBounds))
                {
                    // If the rope geometry can't be measured, 82% of the pole's height is used;
                    // bounds running from y 0 to 2 give 1.64.
                    float fallbackY = Mathf.Lerp(bounds.min.y, bounds.max.y, 0.82f);
                    ropeSubmeshBounds = new Bounds(new Vector3(bounds.center.x, fallbackY, bounds.center.z), new Vector3(bounds.size.x, 0.01f, bounds.size.z));
                    Logger.LogWarning("Could not isolate the wrapped-rope submesh on " + prefabName + "; using measured 82% pole height fallback.");
                }
                float ropeY = ropeSubmeshBounds.center.y;
                Bounds poleSubmeshBounds;
                bool poleMeasured = TryCalculateNamedMaterialLocalBounds(prefab, "WoodPoleLog4", out poleSubmeshBounds);
                ropePoint = new Vector3(poleMeasured ? poleSubmeshBounds.center.x : bounds.center.x, ropeY, poleMeasured ? poleSubmeshBounds.center.z : bounds.center.z);
            }

            ClearDirectSnapPoints(prefab);
            // The base point uses y 0, the prefab's origin, rather than the bottom of the renderer
            // bounds.
            CreateDirectSnapPoint(prefab, 0, new Vector3(bounds.center.x, 0f, bounds.center.z));
            CreateDirectSnapPoint(prefab, 1, new Vector3(bounds.center.x, bounds.max.y, bounds.center.z));
            CreateDirectSnapPoint(prefab, 2, ropePoint);
            // Only a direct child named Mivorio_SnapPoint_2 gets the _RopeAttach suffix; if none
            // is found, no name is changed.
            Transform ropeSnap = prefab.transform.Find("Mivorio_SnapPoint_2");
            if (ropeSnap != null)
            {
                ropeSnap.gameObject.name = "Mivorio_SnapPoint_2_RopeAttach";
            }
            if (_logChanges.Value)
            {
                Logger.LogInfo("Added structural base/top plus one centered wrapped-rope snap point to " + prefabName + " at local " + ropePoint + " (source=" + (measuredFromUserMarker ? "user marker" : "auto-calculated") + ").");
            }
        }
    }
}
