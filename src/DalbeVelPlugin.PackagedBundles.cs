/*
 * Builds the plugin's decorative build pieces at runtime from asset bundles and PNG icons shipped
 * inside the assembly, and releases them when the plugin is destroyed. LoadBundleIfNeeded drives
 * the whole load: it prepares the decor templates, calls one loader per bundle, then audits every
 * registered piece. Each loader reads bytes through LoadPackagedBytes, opens them with
 * LoadPackagedBundle, and clones a template into a hidden holder object with the bundle model
 * attached as a child. The loaders share the bundle fields, the _loadedPrefabs and _piecePrefabs
 * lists, the lazily created _runtimePrefabContainer and the cached icon sprites. OnDestroy unloads
 * the bundles and destroys that holder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Harmony patches are removed on every destroy, before the quitting check, so patches
        /// never outlive the plugin even when the rest of the cleanup is skipped.
        /// </summary>
        private void OnDestroy()
        {
            if (_harmony != null)
            {
                _harmony.UnpatchSelf();
            }

            // While the application is quitting, the method returns here, so bundle unloading, the
            // soft-reference release and destruction of the prefab holder all happen only on a
            // destroy outside of quitting.
            if (_isQuitting)
            {
                return;
            }

            // Unload(false) frees the bundle's own data but keeps objects already loaded from it
            // alive, so the runtime prefabs built from these models keep their meshes and
            // materials until the holder is destroyed below. A bundle that failed to load or was
            // never reached stays null and is skipped.
            if (_bundle != null)
            {
                _bundle.Unload(false);
            }

            if (_wheatSackBundle != null)
            {
                _wheatSackBundle.Unload(false);
            }

            if (_shortCrateBundle != null)
            {
                _shortCrateBundle.Unload(false);
            }

            if (_brokenCoffinBundle != null)
            {
                _brokenCoffinBundle.Unload(false);
            }

            if (_feastingTableBundle != null)
            {
                _feastingTableBundle.Unload(false);
            }

            if (_victorianSofaBundle != null)
            {
                _victorianSofaBundle.Unload(false);
            }

            if (_rockThroneBundle != null)
            {
                _rockThroneBundle.Unload(false);
            }

            if (_nomoBundle != null)
            {
                _nomoBundle.Unload(false);
            }

            if (_decorSetTwoBundle != null)
            {
                _decorSetTwoBundle.Unload(false);
            }

            if (_recuperacionBundle != null)
            {
                _recuperacionBundle.Unload(false);
            }

            if (_furnitureSetThreeBundle != null)
            {
                _furnitureSetThreeBundle.Unload(false);
            }

            if (_furnitureSetFourBundle != null)
            {
                _furnitureSetFourBundle.Unload(false);
            }

            if (_vanillaWebsBundle != null)
            {
                _vanillaWebsBundle.Unload(false);
            }

            if (_occultPillarsBundle != null)
            {
                _occultPillarsBundle.Unload(false);
            }

            if (_medievalPropsBundle != null)
            {
                _medievalPropsBundle.Unload(false);
            }

            if (_medievalPropsClutterBundle != null)
            {
                _medievalPropsClutterBundle.Unload(false);
            }

            if (_boxWithRopeBundle != null)
            {
                _boxWithRopeBundle.Unload(false);
            }

            if (_ropeSetBundle != null)
            {
                _ropeSetBundle.Unload(false);
            }

            if (_fishingPropsBundle != null)
            {
                _fishingPropsBundle.Unload(false);
            }

            if (_woodBuildsBundle != null)
            {
                _woodBuildsBundle.Unload(false);
            }

            if (_newProps0189Bundle != null)
            {
                _newProps0189Bundle.Unload(false);
            }

            if (_newProps0191Bundle != null)
            {
                _newProps0191Bundle.Unload(false);
            }

            if (_hildirFurnitureBundle != null)
            {
                _hildirFurnitureBundle.Unload(false);
            }

            if (_furnitureSetFiveBundle != null)
            {
                _furnitureSetFiveBundle.Unload(false);
            }

            if (_graveyardTombsBundle != null)
            {
                _graveyardTombsBundle.Unload(false);
            }

            if (_newProps0104Bundle != null)
            {
                _newProps0104Bundle.Unload(false);
            }

            if (_dungeonModularBundle != null)
            {
                _dungeonModularBundle.Unload(false);
            }

            if (_chainedSkeletonsBundle != null)
            {
                _chainedSkeletonsBundle.Unload(false);
            }

            if (_woodenDresserBundle != null)
            {
                _woodenDresserBundle.Unload(false);
            }

            if (_models0166Bundle != null)
            {
                _models0166Bundle.Unload(false);
            }

            if (_medievalSignsBundle != null)
            {
                _medievalSignsBundle.Unload(false);
            }

            if (_newPieces0201Bundle != null)
            {
                _newPieces0201Bundle.Unload(false);
            }

            if (_jungleFoliageBundle != null)
            {
                _jungleFoliageBundle.Unload(false);
            }

            if (_newTreesBundle != null)
            {
                _newTreesBundle.Unload(false);
            }

            if (_palmTreesBundle != null)
            {
                _palmTreesBundle.Unload(false);
            }

            if (_potsBundle != null)
            {
                _potsBundle.Unload(false);
            }

            if (_ropes26Bundle != null)
            {
                _ropes26Bundle.Unload(false);
            }

            if (_rugsBundle != null)
            {
                _rugsBundle.Unload(false);
            }

            if (_ventanasBundle != null)
            {
                _ventanasBundle.Unload(false);
            }

            // The held reference is released through reflection by looking up a public instance
            // method named "Release". If no such method exists, nothing is called, and any
            // exception from the lookup or the call is swallowed. The field is cleared in both
            // cases so a later destroy cannot release it a second time.
            if (_heldHildirCampSoftReference != null)
            {
                try
                {
                    MethodInfo releaseMethod = _heldHildirCampSoftReference.GetType().GetMethod("Release", BindingFlags.Instance | BindingFlags.Public);
                    if (releaseMethod != null)
                    {
                        releaseMethod.Invoke(_heldHildirCampSoftReference, null);
                    }
                }
                catch
                {
                }

                _heldHildirCampSoftReference = null;
            }

            // Every prefab the loaders build is parented under this holder, so destroying it
            // removes all of them together.
            if (_runtimePrefabContainer != null)
            {
                UnityEngine.Object.Destroy(_runtimePrefabContainer);
            }
        }

        /// <summary>
        /// Returns null when no source exists, when the embedded stream is longer than an int can
        /// index, or when the stream ends early. A failed embedded read returns null without
        /// falling back to the loose file.
        /// </summary>
        private byte[] LoadPackagedBytes(string pluginDir, string fileName)
        {
            // Embedded resources take priority. A file must be embedded under the name
            // "DalbeVel.Resources." plus its file name. If it is not, a loose copy in the plugin
            // folder is used.
            string resourceName = "DalbeVel.Resources." + fileName;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
            {
                if (stream != null)
                {
                    // A byte array is indexed by int, so a stream longer than int.MaxValue bytes
                    // cannot be copied into one buffer.
                    if (stream.Length > int.MaxValue)
                    {
                        Logger.LogError("Embedded resource is too large to load: " + resourceName);
                        return null;
                    }

                    byte[] data = new byte[(int)stream.Length];
                    int offset = 0;
                    // Stream.Read may return fewer bytes than requested, so reading repeats until
                    // the buffer is full. A return of zero or less means the stream ended and
                    // stops the loop.
                    while (offset < data.Length)
                    {
                        int read = stream.Read(data, offset, data.Length - offset);
                        if (read <= 0)
                        {
                            break;
                        }

                        offset += read;
                    }

                    // A short read yields null rather than a truncated buffer, because a partial
                    // bundle or image would fail to decode later.
                    if (offset != data.Length)
                    {
                        Logger.LogError("Could not read complete embedded resource: " + resourceName);
                        return null;
                    }

                    return data;
                }
            }

            // This point is reached only when no embedded resource matches the name, and the loose
            // file is then read in full.
            string externalPath = Path.Combine(pluginDir, fileName);
            if (File.Exists(externalPath))
            {
                return File.ReadAllBytes(externalPath);
            }

            return null;
        }

        /// <summary>
        /// Returns the opened bundle or null. Missing or empty data, a null result from Unity and
        /// any exception are each logged and turned into null, and every loader treats null as a
        /// reason to skip its pieces.
        /// </summary>
        private AssetBundle LoadPackagedBundle(string pluginDir, string fileName)
        {
            byte[] bundleData = LoadPackagedBytes(pluginDir, fileName);
            if (bundleData == null || bundleData.Length == 0)
            {
                Logger.LogWarning("Packaged AssetBundle was not found: " + fileName);
                return null;
            }

            try
            {
                AssetBundle loadedBundle = AssetBundle.LoadFromMemory(bundleData);
                if (loadedBundle == null)
                {
                    Logger.LogWarning("Unity could not load packaged AssetBundle: " + fileName);
                }
                return loadedBundle;
            }
            catch (Exception exception)
            {
                Logger.LogError("Error loading packaged AssetBundle " + fileName + ": " + exception);
                return null;
            }
        }

        /// <summary>
        /// Any prefab in _loadedPrefabs counts as a finished load, so later calls do nothing. If
        /// every loader failed and the list is still empty, the next call tries all of them again.
        /// </summary>
        private void LoadBundleIfNeeded()
        {
            if (_loadedPrefabs.Count > 0)
            {
                return;
            }

            // Info.Location is the path of the plugin assembly, so loose files are looked for next
            // to the DLL.
            string pluginDir = Path.GetDirectoryName(Info.Location);
            // The templates must exist first, because the loaders read _decorTemplateWood and skip
            // their piece when it is still null.
            EnsureRuntimeDecorTemplates();
            LoadWheatSackPrefab(pluginDir);
            LoadShortCratePrefab(pluginDir);
            LoadBrokenCoffinPrefab(pluginDir);
            LoadFeastingTablePrefab(pluginDir);
            LoadVictorianSofaPrefab(pluginDir);
            LoadRockThronePrefab(pluginDir);
            LoadDecorSetTwoPrefabs(pluginDir);
            LoadFurnitureSetThreePrefabs(pluginDir);
            LoadFurnitureSetFourPrefabs(pluginDir);
            LoadVanillaWebPrefabs(pluginDir);
            LoadOccultPillarPrefabs(pluginDir);
            LoadMedievalPropsPrefabs(pluginDir);
            LoadMedievalPropsClutterPrefabs(pluginDir);
            LoadBoxWithRopePrefabs(pluginDir);
            LoadRopeSetPrefabs(pluginDir);
            LoadRopes26Prefabs(pluginDir);
            LoadFishingPropsPrefabs(pluginDir);
            LoadWoodBuildsPrefabs(pluginDir);
            LoadNewProps0189Prefabs(pluginDir);
            LoadNewProps0191Prefabs(pluginDir);
            LoadHildirFurniturePrefabs(pluginDir);
            LoadFurnitureSetFivePrefabs(pluginDir);
            LoadGraveyardTombsPrefabs(pluginDir);
            LoadJungleFoliagePrefabs(pluginDir);
            LoadPotsPrefabs(pluginDir);
            LoadMivorioRugsPrefabs(pluginDir);
            LoadNomoPrefabs(pluginDir);
            LoadNewProps0104Prefabs(pluginDir);
            LoadDungeonModularPrefabs(pluginDir);
            LoadChainedSkeletonPrefabs(pluginDir);
            LoadWoodenDresserPrefab(pluginDir);
            LoadModels0166Prefabs(pluginDir);
            LoadNewPieces0201Prefabs(pluginDir);
            LoadRecuperacionPrefabs(pluginDir);
            LoadMedievalSignsPrefabs(pluginDir);
            LoadVentanas(pluginDir);
            // The audit runs after all loaders so that it checks the complete _piecePrefabs list.
            AuditRegisteredPieceVisuals();

            Logger.LogInfo("Loaded " + _loadedPrefabs.Count.ToString() + " runtime/bundle prefabs (main bundle retired). Build pieces: " + _piecePrefabs.Count.ToString() + ". Items: " + _itemPrefabs.Count.ToString() + ".");
        }

        /// <summary>
        /// Reports registration problems without removing anything. A null entry, or a prefab
        /// lacking a Piece, a ZNetView, or any MeshFilter or SkinnedMeshRenderer mesh with at least
        /// one vertex, is listed as invalid. For example, "Mivorio_X [Piece=True, ZNetView=False,
        /// Mesh=True]" is a prefab with no network view. Duplicate names are compared ignoring case
        /// and only produce a separate warning, not an invalid entry.
        /// </summary>
        private void AuditRegisteredPieceVisuals()
        {
            List<string> invalidPieces = new List<string>();
            HashSet<string> seenNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (GameObject prefab in _piecePrefabs)
            {
                if (prefab == null)
                {
                    invalidPieces.Add("<null prefab>");
                    continue;
                }

                if (!seenNames.Add(prefab.name))
                {
                    Logger.LogWarning("Duplicate build-piece prefab registered: " + prefab.name + ".");
                }

                Piece piece = prefab.GetComponent<Piece>();
                ZNetView view = prefab.GetComponent<ZNetView>();
                bool hasMesh = false;
                // Inactive children are included (the true argument), so a model whose mesh sits
                // on a disabled child still passes.
                foreach (MeshFilter meshFilter in prefab.GetComponentsInChildren<MeshFilter>(true))
                {
                    if (meshFilter != null && meshFilter.sharedMesh != null && meshFilter.sharedMesh.vertexCount > 0)
                    {
                        hasMesh = true;
                        break;
                    }
                }

                // Skinned meshes are checked only when no MeshFilter mesh was found, since either
                // kind is enough to count as a visible mesh.
                if (!hasMesh)
                {
                    foreach (SkinnedMeshRenderer renderer in prefab.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    {
                        if (renderer != null && renderer.sharedMesh != null && renderer.sharedMesh.vertexCount > 0)
                        {
                            hasMesh = true;
                            break;
                        }
                    }
                }

                if (piece == null || view == null || !hasMesh)
                {
                    invalidPieces.Add(prefab.name + " [Piece=" + (piece != null).ToString() + ", ZNetView=" + (view != null).ToString() + ", Mesh=" + hasMesh.ToString() + "]");
                }
            }

            if (invalidPieces.Count == 0)
            {
                Logger.LogInfo("Build-piece visual audit passed for " + _piecePrefabs.Count.ToString() + " registered pieces.");
            }
            else
            {
                Logger.LogWarning("Build-piece visual audit found " + invalidPieces.Count.ToString() + " invalid registrations: " + string.Join(", ", invalidPieces.ToArray()));
            }
        }

        /// <summary>
        /// Builds one piece by cloning the wood decor template and putting the bundle model inside
        /// it. The name check at the start makes a second call a no-op once the prefab exists. The
        /// load stops with a warning at the first missing bundle, model or template.
        /// </summary>
        private void LoadWheatSackPrefab(string pluginDir)
        {
            if (ContainsPrefab(_loadedPrefabs, "Mivorio_WheatSack"))
            {
                return;
            }

            _wheatSackBundle = LoadPackagedBundle(pluginDir, "MivorioWheatSack.aichowheat");
            if (_wheatSackBundle == null)
            {
                Logger.LogWarning("Could not load packaged wheat sack bundle.");
                return;
            }

            GameObject model = _wheatSackBundle.LoadAsset<GameObject>("WheatSack_Model");
            if (model == null)
            {
                Logger.LogWarning("Wheat sack bundle does not contain WheatSack_Model.");
                return;
            }

            GameObject template = _decorTemplateWood;
            if (template == null)
            {
                Logger.LogWarning("Wheat sack skipped because Mivorio_DecorTemplate_Wood was not ready yet.");
                return;
            }

            // The holder is created inactive and kept across scene loads. Because it is inactive,
            // every prefab parented under it stays inactive in the hierarchy even after its own
            // SetActive(true), so the prefab's components do not start running in the world.
            if (_runtimePrefabContainer == null)
            {
                _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
                _runtimePrefabContainer.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_runtimePrefabContainer);
            }

            // Deactivating the source before Instantiate makes the clone start inactive, so its
            // components do not wake up while they are still only a template copy. The finally
            // block restores the template's own state even if Instantiate throws.
            bool originalTemplateState = template.activeSelf;
            template.SetActive(false);
            GameObject prefab;
            try
            {
                prefab = UnityEngine.Object.Instantiate(template);
            }
            finally
            {
                template.SetActive(originalTemplateState);
            }

            prefab.name = "Mivorio_WheatSack";
            prefab.SetActive(false);
            prefab.transform.SetParent(_runtimePrefabContainer.transform, false);
            prefab.transform.localPosition = Vector3.zero;
            prefab.transform.localRotation = Quaternion.identity;
            prefab.transform.localScale = Vector3.one;

            // The template's own visuals are hidden and its colliders removed, so only the bundle
            // model is seen and the hitboxes come from that model alone. DestroyImmediate removes
            // them right away, before new colliders are added below.
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }

            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            // The same deactivate-clone-restore step keeps the bundle's source model unchanged
            // while producing an inactive copy.
            bool originalModelState = model.activeSelf;
            model.SetActive(false);
            GameObject visual;
            try
            {
                visual = UnityEngine.Object.Instantiate(model);
            }
            finally
            {
                model.SetActive(originalModelState);
            }

            visual.name = "WheatSack_Visual";
            visual.transform.SetParent(prefab.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;

            // Colliders shipped with the model are removed and all of its renderers are switched
            // on, because the renderers copied from the template were disabled above and the
            // model's renderers must show.
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }

            visual.SetActive(true);
            // If no box could be derived from the model's renderers, one box is used instead. Its
            // center at y 0.12 with height 0.24 spans from 0 to 0.24 above the pivot, on a 1.29 by
            // 0.75 footprint.
            if (AddPerRendererBoundsBoxColliders(prefab, visual) == 0)
            {
                BoxCollider fallbackCollider = prefab.AddComponent<BoxCollider>();
                fallbackCollider.center = new Vector3(0f, 0.12f, 0f);
                fallbackCollider.size = new Vector3(1.29f, 0.24f, 0.75f);
                fallbackCollider.isTrigger = false;
                Logger.LogWarning("WheatSack_mivorio could not calculate renderer hitboxes; using its tightened fallback box.");
            }

            // The Piece component comes from the template clone. Only its text, category and icon
            // are replaced here, and the icon may be null when the PNG is missing.
            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = "Wheat Sack";
            piece.m_description = "A decorative sack filled with wheat.";
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_icon = LoadWheatSackIcon(pluginDir);

            // The prefab is registered in both lists before EnsurePieceConfig runs and before it
            // is switched active.
            _loadedPrefabs.Add(prefab);
            _piecePrefabs.Add(prefab);
            EnsurePieceConfig(prefab);
            prefab.SetActive(true);
            Logger.LogInfo("Loaded decorative wheat sack prefab using " + template.name + " as its gameplay template.");
        }

        /// <summary>
        /// Returns the cached sprite once one exists. A failure returns null without caching, so a
        /// later call tries again.
        /// </summary>
        private Sprite LoadWheatSackIcon(string pluginDir)
        {
            if (_wheatSackIcon != null)
            {
                return _wheatSackIcon;
            }

            byte[] data = LoadPackagedBytes(pluginDir, "WheatSackIcon.png");
            if (data == null)
            {
                Logger.LogWarning("Packaged wheat sack icon was not found.");
                return null;
            }

            // The 2x2 size is only a starting value, because LoadImage resizes the texture to the
            // PNG's real dimensions.
            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(data))
            {
                UnityEngine.Object.Destroy(source);
                Logger.LogWarning("Could not decode packaged wheat sack icon.");
                return null;
            }

            // Blitting into a 256x256 render texture rescales any source size to 256x256, and
            // ReadPixels then copies the result into a normal texture that the CPU can read. The
            // previously active render texture is restored and the temporary one released before
            // the source is destroyed.
            RenderTexture temporaryTexture = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
            RenderTexture previousTexture = RenderTexture.active;
            Graphics.Blit(source, temporaryTexture);
            RenderTexture.active = temporaryTexture;
            Texture2D readable = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            readable.Apply();
            RenderTexture.active = previousTexture;
            RenderTexture.ReleaseTemporary(temporaryTexture);
            UnityEngine.Object.Destroy(source);
            readable.name = "WheatSackIcon_Texture";
            // HideAndDontSave keeps the icon texture and sprite out of the hierarchy and out of
            // scene unloads, so the cache stays valid across scenes.
            readable.hideFlags = HideFlags.HideAndDontSave;

            // The sprite covers the whole 256x256 texture, with its pivot in the center and 100
            // pixels per unit.
            _wheatSackIcon = Sprite.Create(readable, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            _wheatSackIcon.name = "WheatSackIcon";
            _wheatSackIcon.hideFlags = HideFlags.HideAndDontSave;
            return _wheatSackIcon;
        }

        /// <summary>
        /// Uses the same steps as the wheat sack, with two differences. The model is scaled by
        /// PotRuntimeScale, and the collider is always a single box taken from the combined
        /// renderer bounds instead of per-renderer boxes with a fallback.
        /// </summary>
        private void LoadShortCratePrefab(string pluginDir)
        {
            if (ContainsPrefab(_loadedPrefabs, "Mivorio_Wooden_ShortCrate"))
            {
                return;
            }

            _shortCrateBundle = LoadPackagedBundle(pluginDir, "MivorioShortCrate.aichocrate");
            if (_shortCrateBundle == null)
            {
                Logger.LogWarning("Could not load packaged short crate bundle.");
                return;
            }

            GameObject model = _shortCrateBundle.LoadAsset<GameObject>("ShortCrate_Model");
            if (model == null)
            {
                Logger.LogWarning("Short crate bundle does not contain ShortCrate_Model.");
                return;
            }

            GameObject template = _decorTemplateWood;
            if (template == null)
            {
                Logger.LogWarning("Short crate skipped because Mivorio_DecorTemplate_Wood was not ready yet.");
                return;
            }

            if (_runtimePrefabContainer == null)
            {
                _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
                _runtimePrefabContainer.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(_runtimePrefabContainer);
            }

            bool originalTemplateState = template.activeSelf;
            template.SetActive(false);
            GameObject prefab;
            try
            {
                prefab = UnityEngine.Object.Instantiate(template);
            }
            finally
            {
                template.SetActive(originalTemplateState);
            }

            prefab.name = "Mivorio_Wooden_ShortCrate";
            prefab.SetActive(false);
            prefab.transform.SetParent(_runtimePrefabContainer.transform, false);
            prefab.transform.localPosition = Vector3.zero;
            prefab.transform.localRotation = Quaternion.identity;
            prefab.transform.localScale = Vector3.one;
            foreach (Renderer renderer in prefab.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }

            foreach (Collider collider in prefab.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            bool originalModelState = model.activeSelf;
            model.SetActive(false);
            GameObject visual;
            try
            {
                visual = UnityEngine.Object.Instantiate(model);
            }
            finally
            {
                model.SetActive(originalModelState);
            }

            visual.name = "ShortCrate_Visual";
            visual.transform.SetParent(prefab.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one * PotRuntimeScale;
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                UnityEngine.Object.DestroyImmediate(collider);
            }

            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }

            visual.SetActive(true);
            Bounds bounds = CalculateRendererBounds(visual);
            BoxCollider boxCollider = prefab.AddComponent<BoxCollider>();
            boxCollider.center = bounds.center;
            boxCollider.size = bounds.size;

            Piece piece = prefab.GetComponent<Piece>();
            piece.m_name = "Covered Crate";
            piece.m_description = "A decorative covered wooden crate.";
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_icon = LoadShortCrateIcon(pluginDir);

            _loadedPrefabs.Add(prefab);
            _piecePrefabs.Add(prefab);
            EnsurePieceConfig(prefab);
            prefab.SetActive(true);
            Logger.LogInfo("Loaded decorative short crate prefab using " + template.name + " as its gameplay template.");
        }

        /// <summary>
        /// Unlike the wheat sack icon, this icon is cropped to its drawn content and centered
        /// before being turned into a 256x256 sprite. The result is cached, and a failure returns
        /// null without caching.
        /// </summary>
        private Sprite LoadShortCrateIcon(string pluginDir)
        {
            if (_shortCrateIcon != null)
            {
                return _shortCrateIcon;
            }

            byte[] data = LoadPackagedBytes(pluginDir, "ShortCrateIcon.png");
            if (data == null)
            {
                Logger.LogWarning("Packaged short crate icon was not found.");
                return null;
            }

            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(data))
            {
                UnityEngine.Object.Destroy(source);
                Logger.LogWarning("Could not decode packaged short crate icon.");
                return null;
            }

            // Pixels with alpha 16 or less, or with all three color channels at 245 or more, count
            // as background. A white or nearly transparent backdrop is therefore left out of the
            // content box.
            Texture2D normalized = source;
            Color32[] sourcePixels = source.GetPixels32();
            int minX = source.width;
            int minY = source.height;
            int maxX = -1;
            int maxY = -1;
            for (int y = 0; y < source.height; y++)
            {
                for (int x = 0; x < source.width; x++)
                {
                    Color32 pixel = sourcePixels[y * source.width + x];
                    if (pixel.a <= 16 || (pixel.r >= 245 && pixel.g >= 245 && pixel.b >= 245))
                    {
                        continue;
                    }

                    minX = Mathf.Min(minX, x);
                    minY = Mathf.Min(minY, y);
                    maxX = Mathf.Max(maxX, x);
                    maxY = Mathf.Max(maxY, y);
                }
            }

            // When no content pixel was found, this block is skipped and the decoded image is used
            // unchanged.
            if (maxX >= minX && maxY >= minY)
            {
                int contentWidth = maxX - minX + 1;
                int contentHeight = maxY - minY + 1;
                float contentAspect = contentWidth / (float)contentHeight;
                // The content is fitted into a 179-pixel square, keeping its aspect ratio. For
                // example, a 300x150 crop has aspect 2, which gives a draw size of 179x90 at
                // offset 38,83 in the 256x256 canvas.
                int drawWidth = contentAspect >= 1f ? 179 : Mathf.RoundToInt(179f * contentAspect);
                int drawHeight = contentAspect >= 1f ? Mathf.RoundToInt(179f / contentAspect) : 179;
                int destinationX = (256 - drawWidth) / 2;
                int destinationY = (256 - drawHeight) / 2;
                // Pixels not written below keep the default Color32, which is fully transparent,
                // so the margins around the content are empty.
                Color32[] composed = new Color32[256 * 256];
                for (int y = 0; y < drawHeight; y++)
                {
                    // The center of each destination row maps into the source rows from minY to
                    // minY plus contentHeight, then is divided by the texture height. This gives
                    // the 0 to 1 coordinate that GetPixelBilinear expects, and the same mapping is
                    // applied to columns.
                    float sourceY = (minY + (y + 0.5f) / drawHeight * contentHeight) / source.height;
                    for (int x = 0; x < drawWidth; x++)
                    {
                        float sourceX = (minX + (x + 0.5f) / drawWidth * contentWidth) / source.width;
                        composed[(destinationY + y) * 256 + destinationX + x] = source.GetPixelBilinear(sourceX, sourceY);
                    }
                }

                normalized = new Texture2D(256, 256, TextureFormat.RGBA32, false);
                normalized.SetPixels32(composed);
                normalized.Apply();
            }

            RenderTexture temporaryTexture = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
            RenderTexture previousTexture = RenderTexture.active;
            Graphics.Blit(normalized, temporaryTexture);
            RenderTexture.active = temporaryTexture;
            Texture2D readable = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            readable.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            readable.Apply();
            RenderTexture.active = previousTexture;
            RenderTexture.ReleaseTemporary(temporaryTexture);
            // The normalized texture is destroyed only when it is a separate texture from the
            // source, because the source is destroyed on the next line and must not be destroyed
            // twice.
            if (!ReferenceEquals(normalized, source))
            {
                UnityEngine.Object.Destroy(normalized);
            }

            UnityEngine.Object.Destroy(source);
            readable.name = "ShortCrateIcon_Texture";
            readable.hideFlags = HideFlags.HideAndDontSave;

            _shortCrateIcon = Sprite.Create(readable, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            _shortCrateIcon.name = "ShortCrateIcon";
            _shortCrateIcon.hideFlags = HideFlags.HideAndDontSave;
            return _shortCrateIcon;
        }

        /// <summary>
        /// Unlike the single-piece loaders, this method has no per-prefab name check. Repeat loads
        /// are stopped only by the guard in LoadBundleIfNeeded. The bundle is kept in a field so
        /// OnDestroy can unload it.
        /// </summary>
        private void LoadFurnitureSetThreePrefabs(string pluginDir)
        {
            _furnitureSetThreeBundle = LoadPackagedBundle(pluginDir, "MivorioFurnitureSetThree.aichofurniture");
            if (_furnitureSetThreeBundle == null)
            {
                Logger.LogWarning("Could not load packaged furniture set three bundle.");
                return;
            }

            const Piece.PieceCategory category = Piece.PieceCategory.Furniture;
            // Every piece in this set uses the wood decor template, and its icon is loaded through
            // LoadPackagedIcon.
            CreateRuntimePieceFromBundle(_furnitureSetThreeBundle, "WoodenBucket_Model", "Mivorio_WoodenBucket_1", "Wooden Bucket", "A sturdy wooden bucket reinforced with metal bands.", category, LoadPackagedIcon(pluginDir, "WoodenBucketIcon.png", "WoodenBucketIcon", null), "Mivorio_DecorTemplate_Wood");
            // The prefab names do not always match the model names, for example OldCloset_Model
            // becomes Mivorio_Wardrobe_1. Any lookup of these pieces by name must use the second
            // argument.
            CreateRuntimePieceFromBundle(_furnitureSetThreeBundle, "FeedingTrough_Model", "Mivorio_FeedingTrough", "Feeding Trough", "A wooden trough for feeding livestock.", category, LoadPackagedIcon(pluginDir, "FeedingTroughIcon.png", "FeedingTroughIcon", null), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_furnitureSetThreeBundle, "BookSet_Model", "Mivorio_BookAndQuill", "Book and Quill", "An old book accompanied by ink and a writing quill.", category, LoadPackagedIcon(pluginDir, "BookSetIcon.png", "BookSetIcon", null), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_furnitureSetThreeBundle, "VikingChair_Model", "Mivorio_Chair_Viking", "Viking Chair", "A tall carved wooden chair in the Viking style.", category, LoadPackagedIcon(pluginDir, "VikingChairIcon.png", "VikingChairIcon", null), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_furnitureSetThreeBundle, "OldCloset_Model", "Mivorio_Wardrobe_1", "Old Closet", "A tall wooden closet with doors and drawers.", category, LoadPackagedIcon(pluginDir, "OldClosetIcon.png", "OldClosetIcon", null), "Mivorio_DecorTemplate_Wood");
            CreateRuntimePieceFromBundle(_furnitureSetThreeBundle, "FryingPan_Model", "Mivorio_FryingPan", "Old Frying Pan", "A heavy old iron frying pan.", category, LoadPackagedIcon(pluginDir, "FryingPanIcon.png", "FryingPanIcon", null), "Mivorio_DecorTemplate_Wood");
        }
    }
}
