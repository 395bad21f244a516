/*
 * Builds decorative build pieces at runtime. Each one clones a wooden decor template for its
 * gameplay components, attaches a model from a packaged asset bundle, adds a box collider sized
 * from the model's renderers, and gets a 256 by 256 icon sprite decoded from a packaged PNG. Every
 * finished prefab is parked under one inactive, DontDestroyOnLoad container and added to
 * _loadedPrefabs and _piecePrefabs. AddPrefabsToZNetScene later copies _loadedPrefabs into a
 * ZNetScene, and IndexLoadedPrefabsByName gives every scene prefab an entry in the scene's private
 * name-hash dictionary. ConfigureAfterObjectDBReady runs the whole configuration chain only once
 * ObjectDB, ZNetScene and the Hammer item are all available.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Returns the cached sprite after the first success. A failed load caches nothing, so each
        /// later call retries the read and decode. The PNG is decoded at its own size, then
        /// stretched onto a 256 by 256 render target and read back, so an icon of any size comes
        /// out 256 by 256.
        /// </summary>
        private Sprite LoadRockThroneIcon(string pluginDir)
        {
            if (_rockThroneIcon != null)
            {
                return _rockThroneIcon;
            }
            byte[] bytes = LoadPackagedBytes(pluginDir, "RockThroneIcon.png");
            if (bytes == null)
            {
                Logger.LogWarning("Packaged rock throne icon was not found.");
                return null;
            }
            // The 2 by 2 size is only a starting size: LoadImage replaces it with the image's own
            // dimensions. A false return means the bytes could not be decoded as an image.
            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(bytes))
            {
                // The placeholder texture is destroyed on this path as well, so a failed decode
                // does not keep it alive.
                Destroy(source);
                Logger.LogWarning("Could not decode packaged rock throne icon.");
                return null;
            }
            RenderTexture temp = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
            // The active target is saved before Blit because Blit leaves temp as the active render
            // texture. It is restored below so that later rendering is not redirected into the
            // pooled texture.
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, temp);
            // ReadPixels copies from whichever render texture is active, so temp is made active
            // explicitly before reading.
            RenderTexture.active = temp;
            Texture2D icon = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            // Reads the full 256 by 256 rect into the icon, starting at its lower-left pixel.
            // Apply then uploads those pixels so the sprite actually shows them.
            icon.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            icon.Apply();
            RenderTexture.active = previous;
            // The temporary texture goes back to the pool only after the read and after the
            // previous target is restored.
            RenderTexture.ReleaseTemporary(temp);
            Destroy(source);
            icon.name = "RockThroneIcon_Texture";
            // HideAndDontSave keeps the texture and the sprite out of the hierarchy, scene unloads
            // and unused-asset cleanup, so the cached sprite stays valid across scene changes.
            icon.hideFlags = HideFlags.HideAndDontSave;
            // The sprite covers the whole texture, has its pivot at the center and uses 100 pixels
            // per unit.
            _rockThroneIcon = Sprite.Create(icon, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            _rockThroneIcon.name = "RockThroneIcon";
            _rockThroneIcon.hideFlags = HideFlags.HideAndDontSave;
            return _rockThroneIcon;
        }

        /// <summary>
        /// Builds the Victorian sofa piece. A clone of the wood decor template supplies the
        /// gameplay components, including the Piece renamed below; its own renderers are hidden and
        /// its colliders removed, and the bundle model is added as a child. The method returns at
        /// once when ContainsPrefab finds this root's name in _loadedPrefabs. A missing bundle,
        /// model asset or template logs a warning and adds nothing.
        /// </summary>
        private void LoadVictorianSofaPrefab(string pluginDir)
        {
            if (ContainsPrefab(_loadedPrefabs, "Mivorio_Sofa_Victorian_Left"))
            {
                return;
            }
            _victorianSofaBundle = LoadPackagedBundle(pluginDir, "MivorioVictorianSofa.aichosofa");
            if (_victorianSofaBundle == null)
            {
                Logger.LogWarning("Could not load packaged Victorian sofa bundle.");
                return;
            }
            GameObject victorianSofa = _victorianSofaBundle.LoadAsset<GameObject>("VictorianSofa_Model");
            if (victorianSofa == null)
            {
                Logger.LogWarning("Victorian sofa bundle does not contain VictorianSofa_Model.");
                return;
            }
            // This method does not create the template itself, so it has to run after
            // _decorTemplateWood has been set.
            GameObject woodTemplate = _decorTemplateWood;
            if (woodTemplate == null)
            {
                Logger.LogWarning("Victorian sofa skipped because Mivorio_DecorTemplate_Wood was not ready yet.");
                return;
            }
            // Whichever builder runs first creates the container. Because the container is
            // inactive, nothing parented under it is active in the hierarchy, and
            // DontDestroyOnLoad keeps it across scene loads.
            if (_runtimePrefabContainer == null)
            {
                _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
                _runtimePrefabContainer.SetActive(false);
                DontDestroyOnLoad(_runtimePrefabContainer);
            }
            bool templateActive = woodTemplate.activeSelf;
            // The template is switched off before cloning so the clone starts inactive and its
            // components' Awake does not run before the prefab is finished. The finally block
            // restores the template's own state even if Instantiate throws.
            woodTemplate.SetActive(false);
            GameObject root;
            try { root = Instantiate(woodTemplate); }
            finally { woodTemplate.SetActive(templateActive); }
            root.name = "Mivorio_Sofa_Victorian_Left";
            root.SetActive(false);
            // Parenting with worldPositionStays false, followed by the resets, puts the root at
            // the container's origin with identity rotation and unit scale.
            root.transform.SetParent(_runtimePrefabContainer.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            // Hides the template's own meshes and removes its colliders before the model is
            // attached. This way these loops touch only template parts, and the box collider added
            // later is the only shape.
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                // DestroyImmediate is used rather than Destroy because a deferred destroy would
                // leave the old colliders in place while this same call builds and registers the
                // prefab.
                DestroyImmediate(collider);
            }
            bool sourceActive = victorianSofa.activeSelf;
            // Uses the same inactive-clone pattern as the template: the bundle asset is switched
            // off around Instantiate and its state restored afterwards.
            victorianSofa.SetActive(false);
            GameObject visual;
            try { visual = Instantiate(victorianSofa); }
            finally { victorianSofa.SetActive(sourceActive); }
            visual.name = "VictorianSofa_Visual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            // The model's colliders are stripped too. All of its renderers are switched on,
            // including any the asset had disabled, so every part shows in placed copies.
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(collider);
            }
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }
            // The visual becomes active itself but stays inactive in the hierarchy under root and
            // the container. That is why its bounds are measured through mesh bounds rather than
            // Renderer.bounds.
            visual.SetActive(true);
            // The bounds come back in world space but are used as the collider's local center and
            // size. They match only while root sits at the world origin unrotated and unscaled,
            // which holds while the container keeps the default transform of a new GameObject.
            // Example: a model spanning x 0 to 2 gives center x 1 and size x 2.
            Bounds visualBounds = CalculateRendererBounds(visual);
            BoxCollider boxCollider = root.AddComponent<BoxCollider>();
            boxCollider.center = visualBounds.center;
            boxCollider.size = visualBounds.size;
            // The Piece comes from the template clone. Only its name, description, category and
            // icon change; everything else stays as the template has it.
            Piece piece = root.GetComponent<Piece>();
            piece.m_name = "Victorian Sofa Left";
            piece.m_description = "An ornate Victorian sofa upholstered in deep red fabric.";
            piece.m_category = Piece.PieceCategory.Furniture;
            // A null icon from a failed load is stored as it is, and the prefab is still built.
            piece.m_icon = LoadVictorianSofaIcon(pluginDir);
            // The root is recorded in both lists before EnsurePieceConfig runs, and it is
            // activated only at the very end.
            _loadedPrefabs.Add(root);
            _piecePrefabs.Add(root);
            EnsurePieceConfig(root);
            // Root is now active itself but still inactive in the hierarchy under the container,
            // so it does not run in the scene, while copies instantiated from it start active.
            root.SetActive(true);
            Logger.LogInfo("Loaded decorative Victorian sofa prefab using " + woodTemplate.name + " as its gameplay template.");
        }

        /// <summary>
        /// Follows the same steps as LoadRockThroneIcon, reading VictorianSofaIcon.png and caching
        /// the result in _victorianSofaIcon.
        /// </summary>
        private Sprite LoadVictorianSofaIcon(string pluginDir)
        {
            if (_victorianSofaIcon != null)
            {
                return _victorianSofaIcon;
            }
            byte[] bytes = LoadPackagedBytes(pluginDir, "VictorianSofaIcon.png");
            if (bytes == null)
            {
                Logger.LogWarning("Packaged Victorian sofa icon was not found.");
                return null;
            }
            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(bytes))
            {
                Destroy(source);
                Logger.LogWarning("Could not decode packaged Victorian sofa icon.");
                return null;
            }
            RenderTexture temp = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            Texture2D icon = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            icon.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            icon.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            Destroy(source);
            icon.name = "VictorianSofaIcon_Texture";
            icon.hideFlags = HideFlags.HideAndDontSave;
            _victorianSofaIcon = Sprite.Create(icon, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            _victorianSofaIcon.name = "VictorianSofaIcon";
            _victorianSofaIcon.hideFlags = HideFlags.HideAndDontSave;
            return _victorianSofaIcon;
        }

        /// <summary>
        /// Uses the same construction as LoadVictorianSofaPrefab, with its own bundle, model asset
        /// and root name. The only difference is that the model is widened before it is measured.
        /// </summary>
        private void LoadFeastingTablePrefab(string pluginDir)
        {
            if (ContainsPrefab(_loadedPrefabs, "Mivorio_Table_Feasting"))
            {
                return;
            }
            _feastingTableBundle = LoadPackagedBundle(pluginDir, "MivorioFeastingTable.aichotable");
            if (_feastingTableBundle == null)
            {
                Logger.LogWarning("Could not load packaged feasting table bundle.");
                return;
            }
            GameObject feastingTable = _feastingTableBundle.LoadAsset<GameObject>("FeastingTable_Model");
            if (feastingTable == null)
            {
                Logger.LogWarning("Feasting table bundle does not contain FeastingTable_Model.");
                return;
            }
            GameObject woodTemplate = _decorTemplateWood;
            if (woodTemplate == null)
            {
                Logger.LogWarning("Feasting table skipped because Mivorio_DecorTemplate_Wood was not ready yet.");
                return;
            }
            if (_runtimePrefabContainer == null)
            {
                _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
                _runtimePrefabContainer.SetActive(false);
                DontDestroyOnLoad(_runtimePrefabContainer);
            }
            bool templateActive = woodTemplate.activeSelf;
            woodTemplate.SetActive(false);
            GameObject root;
            try { root = Instantiate(woodTemplate); }
            finally { woodTemplate.SetActive(templateActive); }
            root.name = "Mivorio_Table_Feasting";
            root.SetActive(false);
            root.transform.SetParent(_runtimePrefabContainer.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(collider);
            }
            bool sourceActive = feastingTable.activeSelf;
            feastingTable.SetActive(false);
            GameObject visual;
            try { visual = Instantiate(feastingTable); }
            finally { feastingTable.SetActive(sourceActive); }
            visual.name = "FeastingTable_Visual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            visual.transform.localScale = Vector3.one;
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(collider);
            }
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }
            visual.SetActive(true);
            // Doubles the model's width and depth but keeps its height. This happens before the
            // bounds are measured, so the collider fits the stretched table: a model 1.5 long, 0.8
            // high and 1 deep becomes 3 by 0.8 by 2.
            visual.transform.localScale = Vector3.Scale(visual.transform.localScale, new Vector3(2f, 1f, 2f));
            Bounds visualBounds = CalculateRendererBounds(visual);
            BoxCollider boxCollider = root.AddComponent<BoxCollider>();
            boxCollider.center = visualBounds.center;
            boxCollider.size = visualBounds.size;
            Piece piece = root.GetComponent<Piece>();
            piece.m_name = "Medieval Feasting Table";
            piece.m_description = "A long decorated table for a medieval feast hall.";
            piece.m_category = Piece.PieceCategory.Furniture;
            piece.m_icon = LoadFeastingTableIcon(pluginDir);
            _loadedPrefabs.Add(root);
            _piecePrefabs.Add(root);
            EnsurePieceConfig(root);
            root.SetActive(true);
            Logger.LogInfo("Loaded decorative feasting table prefab using " + woodTemplate.name + " as its gameplay template.");
        }

        /// <summary>
        /// Follows the same steps as LoadRockThroneIcon, reading FeastingTableIcon.png and caching
        /// the result in _feastingTableIcon.
        /// </summary>
        private Sprite LoadFeastingTableIcon(string pluginDir)
        {
            if (_feastingTableIcon != null)
            {
                return _feastingTableIcon;
            }
            byte[] bytes = LoadPackagedBytes(pluginDir, "FeastingTableIcon.png");
            if (bytes == null)
            {
                Logger.LogWarning("Packaged feasting table icon was not found.");
                return null;
            }
            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(bytes))
            {
                Destroy(source);
                Logger.LogWarning("Could not decode packaged feasting table icon.");
                return null;
            }
            RenderTexture temp = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            Texture2D icon = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            icon.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            icon.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            Destroy(source);
            icon.name = "FeastingTableIcon_Texture";
            icon.hideFlags = HideFlags.HideAndDontSave;
            _feastingTableIcon = Sprite.Create(icon, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            _feastingTableIcon.name = "FeastingTableIcon";
            _feastingTableIcon.hideFlags = HideFlags.HideAndDontSave;
            return _feastingTableIcon;
        }

        /// <summary>
        /// Uses the same construction as LoadVictorianSofaPrefab, except that the model is shrunk
        /// and the piece goes into the Misc category instead of Furniture.
        /// </summary>
        private void LoadBrokenCoffinPrefab(string pluginDir)
        {
            if (ContainsPrefab(_loadedPrefabs, "Mivorio_Coffin_Broken"))
            {
                return;
            }
            _brokenCoffinBundle = LoadPackagedBundle(pluginDir, "MivorioBrokenCoffin.aichocoffin");
            if (_brokenCoffinBundle == null)
            {
                Logger.LogWarning("Could not load packaged broken coffin bundle.");
                return;
            }
            GameObject brokenCoffin = _brokenCoffinBundle.LoadAsset<GameObject>("BrokenCoffin_Model");
            if (brokenCoffin == null)
            {
                Logger.LogWarning("Broken coffin bundle does not contain BrokenCoffin_Model.");
                return;
            }
            GameObject woodTemplate = _decorTemplateWood;
            if (woodTemplate == null)
            {
                Logger.LogWarning("Broken coffin skipped because Mivorio_DecorTemplate_Wood was not ready yet.");
                return;
            }
            if (_runtimePrefabContainer == null)
            {
                _runtimePrefabContainer = new GameObject("Mivorio_RuntimePrefabs");
                _runtimePrefabContainer.SetActive(false);
                DontDestroyOnLoad(_runtimePrefabContainer);
            }
            bool templateActive = woodTemplate.activeSelf;
            woodTemplate.SetActive(false);
            GameObject root;
            try { root = Instantiate(woodTemplate); }
            finally { woodTemplate.SetActive(templateActive); }
            root.name = "Mivorio_Coffin_Broken";
            root.SetActive(false);
            root.transform.SetParent(_runtimePrefabContainer.transform, false);
            root.transform.localPosition = Vector3.zero;
            root.transform.localRotation = Quaternion.identity;
            root.transform.localScale = Vector3.one;
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = false;
            }
            foreach (Collider collider in root.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(collider);
            }
            bool sourceActive = brokenCoffin.activeSelf;
            brokenCoffin.SetActive(false);
            GameObject visual;
            try { visual = Instantiate(brokenCoffin); }
            finally { brokenCoffin.SetActive(sourceActive); }
            visual.name = "BrokenCoffin_Visual";
            visual.transform.SetParent(root.transform, false);
            visual.transform.localPosition = Vector3.zero;
            visual.transform.localRotation = Quaternion.identity;
            // A uniform 0.88 scale is set here, before the bounds are taken, so the collider
            // matches the shrunk coffin. A model 2 units long measures 1.76.
            visual.transform.localScale = Vector3.one * 0.88f;
            foreach (Collider collider in visual.GetComponentsInChildren<Collider>(true))
            {
                DestroyImmediate(collider);
            }
            foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
            {
                renderer.enabled = true;
            }
            visual.SetActive(true);
            Bounds visualBounds = CalculateRendererBounds(visual);
            BoxCollider boxCollider = root.AddComponent<BoxCollider>();
            boxCollider.center = visualBounds.center;
            boxCollider.size = visualBounds.size;
            Piece piece = root.GetComponent<Piece>();
            piece.m_name = "Wooden Coffin Broken";
            piece.m_description = "A broken wooden coffin.";
            piece.m_category = Piece.PieceCategory.Misc;
            piece.m_icon = LoadBrokenCoffinIcon(pluginDir);
            _loadedPrefabs.Add(root);
            _piecePrefabs.Add(root);
            EnsurePieceConfig(root);
            root.SetActive(true);
            Logger.LogInfo("Loaded decorative broken coffin prefab using " + woodTemplate.name + " as its gameplay template.");
        }

        /// <summary>
        /// Follows the same steps as LoadRockThroneIcon, reading BrokenCoffinIcon.png and caching
        /// the result in _brokenCoffinIcon.
        /// </summary>
        private Sprite LoadBrokenCoffinIcon(string pluginDir)
        {
            if (_brokenCoffinIcon != null)
            {
                return _brokenCoffinIcon;
            }
            byte[] bytes = LoadPackagedBytes(pluginDir, "BrokenCoffinIcon.png");
            if (bytes == null)
            {
                Logger.LogWarning("Packaged broken coffin icon was not found.");
                return null;
            }
            Texture2D source = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            if (!source.LoadImage(bytes))
            {
                Destroy(source);
                Logger.LogWarning("Could not decode packaged broken coffin icon.");
                return null;
            }
            RenderTexture temp = RenderTexture.GetTemporary(256, 256, 0, RenderTextureFormat.ARGB32);
            RenderTexture previous = RenderTexture.active;
            Graphics.Blit(source, temp);
            RenderTexture.active = temp;
            Texture2D icon = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            icon.ReadPixels(new Rect(0f, 0f, 256f, 256f), 0, 0);
            icon.Apply();
            RenderTexture.active = previous;
            RenderTexture.ReleaseTemporary(temp);
            Destroy(source);
            icon.name = "BrokenCoffinIcon_Texture";
            icon.hideFlags = HideFlags.HideAndDontSave;
            _brokenCoffinIcon = Sprite.Create(icon, new Rect(0f, 0f, 256f, 256f), new Vector2(0.5f, 0.5f), 100f);
            _brokenCoffinIcon.name = "BrokenCoffinIcon";
            _brokenCoffinIcon.hideFlags = HideFlags.HideAndDontSave;
            return _brokenCoffinIcon;
        }

        /// <summary>
        /// Returns the world-space box around every renderer under root, counting disabled and
        /// inactive ones too. With no renderers at all it falls back to a unit cube at the origin
        /// rather than an empty box.
        /// </summary>
        private static Bounds CalculateRendererBounds(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            if (renderers.Length == 0)
            {
                return new Bounds(Vector3.zero, Vector3.one);
            }
            // Seeding with the first renderer's box keeps the origin out of the result. Starting
            // from a zero-size default box at the origin would stretch the bounds to reach it.
            Bounds bounds = GetRendererWorldBounds(renderers[0]);
            for (int i = 1; i < renderers.Length; i++)
            {
                bounds.Encapsulate(GetRendererWorldBounds(renderers[i]));
            }
            return bounds;
        }

        /// <summary>
        /// Renderer.bounds is an empty box while the renderer's object is inactive in the
        /// hierarchy, as every prefab under the inactive runtime container is. The mesh's own box
        /// is then taken to world space through the renderer's transform, corner by corner.
        /// </summary>
        private static Bounds GetRendererWorldBounds(Renderer renderer)
        {
            MeshFilter filter = renderer.GetComponent<MeshFilter>();
            SkinnedMeshRenderer skinned = renderer as SkinnedMeshRenderer;
            // A SkinnedMeshRenderer's sharedMesh comes first, otherwise the MeshFilter's mesh on
            // the same object. Any other renderer kind ends up with no mesh.
            Mesh mesh = skinned != null ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
            // Active renderers already report proper bounds, and without a mesh there is nothing
            // to transform, so both cases use Renderer.bounds.
            if (renderer.gameObject.activeInHierarchy || mesh == null)
            {
                return renderer.bounds;
            }
            Bounds meshBounds = mesh.bounds;
            // Corner 0, made of all the minimum components, seeds a zero-size box, and the loop
            // then adds corners 1 to 7.
            Bounds bounds = new Bounds(renderer.transform.TransformPoint(meshBounds.min), Vector3.zero);
            for (int corner = 1; corner < 8; corner++)
            {
                // Bits 0, 1 and 2 of corner pick max over min for x, y and z. For example, corner
                // 5 is binary 101, giving (max.x, min.y, max.z). All eight corners are transformed
                // because a rotation can make any of them the extreme one.
                bounds.Encapsulate(renderer.transform.TransformPoint(new Vector3(
                    (corner & 1) == 0 ? meshBounds.min.x : meshBounds.max.x,
                    (corner & 2) == 0 ? meshBounds.min.y : meshBounds.max.y,
                    (corner & 4) == 0 ? meshBounds.min.z : meshBounds.max.z)));
            }
            return bounds;
        }

        /// <summary>
        /// Works like CalculateRendererBounds but in root's local space and only for enabled
        /// renderers. Each renderer's world box is mapped corner by corner through root's inverse
        /// transform. With a rotated root the result is the local box around a world-aligned box
        /// and can be larger than the mesh: a 1 by 1 by 1 world box under a root turned 45 degrees
        /// about y measures about 1.41 in x and z.
        /// </summary>
        private static Bounds CalculateLocalRendererBounds(GameObject root)
        {
            Renderer[] renderers = root.GetComponentsInChildren<Renderer>(true);
            bool initialized = false;
            Bounds localBounds = default(Bounds);
            localBounds = new Bounds(Vector3.zero, Vector3.zero);
            Vector3 point = default(Vector3);
            foreach (Renderer renderer in renderers)
            {
                // Null entries and disabled renderers are left out, so hidden parts such as
                // disabled template meshes do not widen the result.
                if (renderer == null || !renderer.enabled)
                {
                    continue;
                }
                Bounds bounds = GetRendererWorldBounds(renderer);
                Vector3 min = bounds.min;
                Vector3 max = bounds.max;
                for (int x = 0; x < 2; x++)
                {
                    for (int y = 0; y < 2; y++)
                    {
                        for (int z = 0; z < 2; z++)
                        {
                            point = new Vector3(x == 0 ? min.x : max.x, y == 0 ? min.y : max.y, z == 0 ? min.z : max.z);
                            Vector3 localPoint = root.transform.InverseTransformPoint(point);
                            // The first corner seeds the box, so the result is not stretched
                            // toward the local origin.
                            if (!initialized)
                            {
                                localBounds = new Bounds(localPoint, Vector3.zero);
                                initialized = true;
                            }
                            else
                            {
                                localBounds.Encapsulate(localPoint);
                            }
                        }
                    }
                }
            }
            // When no enabled renderer was found, a unit cube at the origin is returned instead of
            // an empty box.
            if (!initialized)
            {
                return new Bounds(Vector3.zero, Vector3.one);
            }
            return localBounds;
        }

        /// <summary>
        /// Appends each built prefab to the scene's m_prefabs list, but only while the plugin is
        /// enabled. LoadBundleIfNeeded runs first so that _loadedPrefabs is filled before the loop.
        /// </summary>
        private void AddPrefabsToZNetScene(ZNetScene scene)
        {
            if (!_enabled.Value || scene == null)
            {
                return;
            }
            LoadBundleIfNeeded();
            int added = 0;
            foreach (GameObject prefab in _loadedPrefabs)
            {
                // Skips null entries and any name ContainsPrefab already finds in the list, so a
                // second call with the same scene adds nothing twice. FixMaterials runs only on
                // prefabs added in this pass.
                if (prefab == null || ContainsPrefab(scene.m_prefabs, prefab.name))
                {
                    continue;
                }
                scene.m_prefabs.Add(prefab);
                FixMaterials(prefab);
                added++;
            }
            // The logged count covers only this pass, so a repeat call logs 0.
            if (_logChanges.Value)
            {
                Logger.LogInfo("Added " + added + " Mivorio prefabs to ZNetScene.");
            }
        }

        /// <summary>
        /// Fills the scene's private m_namedPrefabs dictionary, read through reflection, keyed by
        /// the stable hash of each prefab's name. If the field is missing or does not hold an
        /// IDictionary, the method returns without changes.
        /// </summary>
        internal void IndexLoadedPrefabsByName(ZNetScene scene)
        {
            if (scene == null || scene.m_prefabs == null)
            {
                return;
            }
            FieldInfo namedField = AccessTools.Field(typeof(ZNetScene), "m_namedPrefabs");
            IDictionary namedPrefabs = namedField == null ? null : namedField.GetValue(scene) as IDictionary;
            if (namedPrefabs == null)
            {
                return;
            }
            int added = 0;
            // Walks the whole m_prefabs list, not only this plugin's prefabs, so any prefab in it
            // that has no entry gets one.
            foreach (GameObject prefab in scene.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }
                int id = prefab.name.GetStableHashCode();
                // Existing keys are never overwritten. A prefab whose name hashes to a key already
                // present, whether from the same name or a hash collision, leaves the earlier
                // entry in place.
                if (namedPrefabs.Contains(id))
                {
                    continue;
                }
                namedPrefabs[id] = prefab;
                added++;
            }
            // Logs only when something was added, so repeated calls stay quiet.
            if (_logChanges.Value && added > 0)
            {
                Logger.LogInfo("Indexed " + added + " prefab(s) into ZNetScene.m_namedPrefabs (Infinity Hammer compat).");
            }
        }

        /// <summary>
        /// Runs the configuration chain only when the plugin is enabled, ObjectDB exists, ZNetScene
        /// exists and the Hammer item resolves. In every other case it returns without configuring
        /// anything.
        /// </summary>
        private void ConfigureAfterObjectDBReady()
        {
            // Both early returns abandon the pass before any step runs, so the chain never runs
            // halfway with ZNetScene or the Hammer missing. This method does not schedule a retry
            // itself.
            if (_enabled.Value && ObjectDB.instance != null && ZNetScene.instance == null)
            {
                if (_logChanges.Value)
                {
                    Logger.LogInfo("Skipped a ConfigureAfterObjectDBReady pass: ZNetScene.instance not ready yet (will run again once it is).");
                }
                return;
            }
            if (_enabled.Value && ObjectDB.instance != null && FindItem("Hammer") == null)
            {
                if (_logChanges.Value)
                {
                    Logger.LogInfo("Skipped a ConfigureAfterObjectDBReady pass: vanilla Hammer item not resolvable yet (will run again once it is).");
                }
                return;
            }

            if (_enabled.Value && ObjectDB.instance != null)
            {
                // The bundle is loaded before any other step. IndexLoadedPrefabsByName runs last
                // so that any prefab the earlier steps placed in ZNetScene.m_prefabs gets indexed
                // as well.
                LoadBundleIfNeeded();
                TryCreateVanillaFurniturePieces();
                FixAllLoadedMaterials();
                AddItemPrefabs();
                SetupHammerMolten();
                AddHammerMoltenRecipe();
                SetupMivorioMoltenHammer();
                ConfigureIndependentWebMaterials();
                ConfigurePalmTrees();
                ConfigureNewTrees();
                ConfigureRecuperacionChandeliers();
                ConfigureJungleFoliagePieces();
                FixJungleFoliageMaterials();
                ConfigurePotMaterials();
                ConfigureNatureGroundOnlyPlacement();
                ApplyPieceIconOverrides();
                ConfigurePieces();
                ConfigureFurnitureFunctionality();
                ConfigureRugs();
                ApplyNoAutoFragments();
                ConfigureRecuperacionDestroyEffects();
                ConfigureLowMeshDestroyEffects();
                ConfigurePaintingStandoff();
                RemoveExcludedPiecesFromTables();
                EnforceNaturePiecesHammerOnly();
                ApplyCustomPieceOrder();
                IndexLoadedPrefabsByName(ZNetScene.instance);
            }
        }

        /// <summary>
        /// Picks the first ZNetScene prefab, out of a preference-ordered list
        /// of names, that carries a destroyed fx (WearNTear.m_destroyedEffect
        /// with effect prefabs).
        /// </summary>
        private GameObject FindDestroyFxSource(string[] names)
        {
            // Names earlier in the array win, since the first match is returned.
            foreach (string name in names)
            {
                // Names that FindZNetPrefab cannot resolve are skipped.
                GameObject candidate = FindZNetPrefab(name);
                if (candidate == null)
                {
                    continue;
                }
                WearNTear wear = candidate.GetComponent<WearNTear>();
                // A candidate qualifies only with a WearNTear whose destroyed effect has at least
                // one effect prefab. A prefab with an empty array is passed over.
                if (wear != null && wear.m_destroyedEffect != null && wear.m_destroyedEffect.m_effectPrefabs != null && wear.m_destroyedEffect.m_effectPrefabs.Length > 0)
                {
                    return candidate;
                }
            }
            // Returns null when no name in the list qualifies, including when the list is empty.
            return null;
        }
    }
}
