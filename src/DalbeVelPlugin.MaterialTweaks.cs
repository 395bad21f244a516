/*
 * Applies runtime look changes to plugin-built visuals: it swaps in packaged albedo and bump
 * textures, recolours and re-polishes materials, narrows glass panes, builds sprite icons, and
 * assembles the rock throne build piece. Most methods walk every Renderer under a visual,
 * including inactive ones. They clone each matching shared material, append a marker to the
 * clone's name, edit the clone, and write the renderer's material array back only when a slot
 * changed. Because of the marker, a later call skips materials it already replaced.
 * ConfigureCrystalPanelTransparency and the second half of ConfigureConcreteMaterialOnce instead
 * edit the assigned materials in place. CreateTransformedTexture and LoadPackagedIcon copy
 * textures through a temporary RenderTexture and restore the previously active one afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
/// <summary>
/// Loads fileName from the plugin folder and puts it in _MainTex on clones of the visual's
/// materials. If the file is missing or cannot be decoded, a warning is logged and no renderer is
/// touched.
/// </summary>
private void ApplyExternalAlbedoOnce(GameObject visual, string fileName, string marker)
{
    // Info.Location is the plugin assembly's path, so packaged files are looked up next to the
    // DLL.
    string pluginDir = Path.GetDirectoryName(Info.Location);

    byte[] bytes = LoadPackagedBytes(pluginDir, fileName);

    if (bytes == null)
    {
        Logger.LogWarning($"Could not load custom albedo {fileName} for {visual.name}.");
        return;
    }

    // The 2x2 size is only a starting size: LoadImage resizes the texture to the decoded image,
    // and the true flag gives it a mip chain.
    Texture2D customAlbedo = new Texture2D(2, 2, TextureFormat.RGBA32, true);
    customAlbedo.name = marker + "_Texture";

    if (!ImageConversion.LoadImage(customAlbedo, bytes))
    {
        // Destroys the unused texture so a failed decode leaves no orphan object behind.
        Destroy(customAlbedo);

        Logger.LogWarning($"Could not decode custom albedo {fileName}.");

        return;
    }

    customAlbedo.wrapMode = TextureWrapMode.Repeat;
    customAlbedo.filterMode = FilterMode.Bilinear;
    // HideAndDontSave together with DontDestroyOnLoad keeps the texture out of the hierarchy and
    // alive across scene loads and unused-asset cleanup, so the cloned materials never lose it.
    customAlbedo.hideFlags =
        HideFlags.HideAndDontSave;

    DontDestroyOnLoad(customAlbedo);

    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        // sharedMaterials returns a copy of the array, so replacing elements has no effect until
        // the array is assigned back.
        Material[] materials =
            renderer.sharedMaterials;

        bool changed = false;

        for (
            int i = 0;
            i < materials.Length;
            i++
        )
        {
            Material originalMaterial =
                materials[i];

            if (
                originalMaterial == null
            )
                continue;

            // A name containing the marker means this material is a clone from an earlier call, so
            // it is skipped. For example, "Stone" becomes "Stone_M" and a second call leaves
            // "Stone_M" alone instead of making "Stone_M_M".
            if (
                originalMaterial.name.IndexOf(
                    marker,
                    StringComparison.Ordinal
                ) >= 0
            )
                continue;

            // Materials whose shader has no _MainTex keep their original material.
            if (
                !originalMaterial.HasProperty(
                    "_MainTex"
                )
            )
                continue;

            // Cloning leaves the shared original untouched for every other object that uses it.
            Material replacementMaterial =
                new Material(
                    originalMaterial
                );

            replacementMaterial.name =
                originalMaterial.name
                + "_"
                + marker;

            replacementMaterial.hideFlags =
                HideFlags.HideAndDontSave;

            // Only the texture is swapped; the clone keeps the source material's tiling and offset
            // for _MainTex.
            replacementMaterial.SetTexture(
                "_MainTex",
                customAlbedo
            );

            materials[i] =
                replacementMaterial;

            changed = true;
        }

        // The array is written back only when at least one slot was replaced.
        if (changed)
            renderer.sharedMaterials =
                materials;
    }
}

/// <summary>
/// Edits the assigned materials in place, with no clone and no marker, so every other renderer
/// sharing them changes too. Repeated calls simply set the same values again.
/// </summary>
private static void ConfigureCrystalPanelTransparency(
    GameObject visual)
{
    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        Material[] sharedMaterials =
            renderer.sharedMaterials;

        foreach (Material material in sharedMaterials)
        {
            if (
                material == null
            )
                continue;

            if (
                material.HasProperty(
                    "_BumpScale"
                )
            )
            {
                material.SetFloat(
                    "_BumpScale",
                    0.4f
                );
            }

            if (
                material.HasProperty(
                    "_GlossyReflections"
                )
            )
            {
                material.SetFloat(
                    "_GlossyReflections",
                    1f
                );
            }

            if (
                !material.HasProperty(
                    "_Color"
                )
            )
                continue;

            Color color =
                material.GetColor(
                    "_Color"
                );

            // RGB is kept and alpha is forced to 0.11 whatever its previous value.
            color.a = 0.11f;

            material.SetColor(
                "_Color",
                color
            );
        }
    }
}

/// <summary>
/// Shortens a pane by reductionMeters of world length along its widest horizontal local axis. The
/// resulting local scale is cached per instance id, so later calls reapply that scale instead of
/// shrinking the pane again.
/// </summary>
private static void NarrowVentanasGlassPane(
    GameObject glassObject,
    float reductionMeters
)
{
    Transform paneTransform =
        glassObject.transform;

    int instanceId =
        glassObject.GetInstanceID();

    // On a cached object the stored scale is restored, which also undoes any change made to the
    // scale since the first call.
    if (
        _ventanasGlassTargetScale.TryGetValue(
            instanceId,
            out Vector3 targetScale
        )
    )
    {
        paneTransform.localScale = targetScale;

        return;
    }

    MeshFilter meshFilter =
        glassObject.GetComponent<MeshFilter>();

    Mesh mesh =
        meshFilter != null
            ? meshFilter.sharedMesh
            : null;

    if (mesh == null)
        return;

    // Each value measures how vertical one local axis is in world space: the absolute world-Y part
    // of that unit axis, 1 when it points straight up and 0 when it is horizontal.
    // TransformDirection ignores scale.
    float rightVert =
        Mathf.Abs(
            paneTransform.TransformDirection(
                Vector3.right
            ).y
        );

    float upVert =
        Mathf.Abs(
            paneTransform.TransformDirection(
                Vector3.up
            ).y
        );

    float forwardVert =
        Mathf.Abs(
            paneTransform.TransformDirection(
                Vector3.forward
            ).y
        );

    Bounds bounds =
        mesh.bounds;

    int axis;

    // The most vertical local axis is taken as the pane's height, and the larger mesh extent of
    // the other two is taken as its width. Example: if local up is vertical and bounds.size is (2,
    // 1.5, 0.05), x beats z and axis becomes 0.
    if (
        upVert >= rightVert
        && upVert >= forwardVert
    )
    {
        axis =
            bounds.size.x >= bounds.size.z
                ? 0
                : 2;
    }
    else if (rightVert >= forwardVert)
    {
        axis =
            bounds.size.y >= bounds.size.z
                ? 1
                : 2;
    }
    else
    {
        axis =
            bounds.size.x >= bounds.size.y
                ? 0
                : 1;
    }

    // The index matches the Vector3 indexer used below: 0 is x, 1 is y, 2 is z.
    Vector3 localAxis =
        axis switch
        {
            0 => Vector3.right,
            1 => Vector3.up,
            _ => Vector3.forward,
        };

    // extents is half the size, so end and start are the two faces of the mesh bounds along the
    // chosen axis.
    float localDistance =
        bounds.extents[axis];

    // TransformPoint applies the current local scale and every parent transform, so worldSpan is
    // the true world width in metres.
    Vector3 end =
        paneTransform.TransformPoint(
            bounds.center
            + localAxis
              * localDistance
        );

    Vector3 start =
        paneTransform.TransformPoint(
            bounds.center
            - localAxis
              * localDistance
        );

    float worldSpan =
        Vector3.Distance(
            end,
            start
        );

    // factor = (span - reduction) / span, floored at 0.01. Example: span 1.2 and reduction 0.1
    // give 0.9167. A reduction at or above the span gives 0.01. A span of 0.0001 or less gives 1,
    // meaning no change.
    float factor =
        worldSpan > 0.0001f
            ? Mathf.Max(
                0.01f,
                (
                    worldSpan
                    - reductionMeters
                ) / worldSpan
            )
            : 1f;

    Vector3 scale = paneTransform.localScale;

    // Only the chosen axis is scaled. Since worldSpan is linear in that scale component,
    // multiplying by factor makes the world width span minus reductionMeters.
    scale[axis] *= factor;

    paneTransform.localScale = scale;

    // Instance ids are unique per object for the session, so each pane keeps its own target scale.
    _ventanasGlassTargetScale[
        instanceId
    ] = scale;
}

/// <summary>
/// Same flow as ApplyExternalAlbedoOnce, but the decoded texture goes into _BumpMap. The clone's
/// tiling is reset to 1,1 and its offset to 0, and _BumpScale is set to 1 where the shader has it.
/// </summary>
private void ApplyExternalBumpMapOnce(
    GameObject visual,
    string fileName,
    string marker)
{
    string pluginDir = Path.GetDirectoryName(Info.Location);
    byte[] bytes = LoadPackagedBytes(pluginDir, fileName);

    if (bytes == null)
    {
        Logger.LogWarning(
            $"Could not load custom bump map {fileName} for {visual.name}.");

        return;
    }

    // Normal data is not colour, so the texture is linear and is read without gamma decoding.
    Texture2D customBumpMap = new Texture2D(2, 2, TextureFormat.RGBA32, true, true);
    customBumpMap.name = marker + "_Texture";

    if (!ImageConversion.LoadImage(customBumpMap, bytes))
    {
        Destroy(customBumpMap);
        Logger.LogWarning($"Could not decode custom bump map {fileName}.");

        return;
    }

    customBumpMap.wrapMode = TextureWrapMode.Repeat;
    customBumpMap.filterMode = FilterMode.Bilinear;
    customBumpMap.hideFlags = HideFlags.HideAndDontSave;
    DontDestroyOnLoad(customBumpMap);

    Renderer[] renderers = visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        Material[] materials = renderer.sharedMaterials;
        bool changed = false;

        for (int i = 0; i < materials.Length; i++)
        {
            Material originalMaterial = materials[i];

            // Skips empty slots, clones from an earlier call (marker in the name), and shaders
            // without a _BumpMap slot.
            if (originalMaterial == null ||
                originalMaterial.name.IndexOf(
                    marker,
                    StringComparison.Ordinal) >= 0 ||
                !originalMaterial.HasProperty("_BumpMap"))
            {
                continue;
            }

            Material replacementMaterial =
                new Material(originalMaterial);

            replacementMaterial.name =
                originalMaterial.name + "_" + marker;

            replacementMaterial.hideFlags =
                HideFlags.HideAndDontSave;

            replacementMaterial.SetTexture(
                "_BumpMap",
                customBumpMap);

            // Tiling 1,1 and offset 0 make the custom map cover the UV range exactly once,
            // whatever the source material used.
            replacementMaterial.SetTextureScale(
                "_BumpMap",
                Vector2.one);

            replacementMaterial.SetTextureOffset(
                "_BumpMap",
                Vector2.zero);

            if (replacementMaterial.HasProperty("_BumpScale"))
            {
                replacementMaterial.SetFloat(
                    "_BumpScale",
                    1f);
            }

            materials[i] = replacementMaterial;
            changed = true;
        }

        if (changed)
            renderer.sharedMaterials = materials;
    }
}

/// <summary>
/// First passes a greyscale mapping to TransformMainTexturesOnce under its marker. Then, reading
/// each renderer's materials as they stand after that call, it sets _Color to white, _Metallic to 0
/// and _Glossiness to 0.02 in place.
/// </summary>
private void ConfigureConcreteMaterialOnce(GameObject visual)
{
    TransformMainTexturesOnce(
        visual,
        "MivorioConcreteAlbedo",
        pixel =>
        {
            // Weighted brightness using the Rec. 709 luma coefficients, which sum to 1, so inputs
            // in 0..1 give 0..1.
            float luma =
                (pixel.r * 0.2126f)
                + (pixel.g * 0.7152f)
                + (pixel.b * 0.0722f);

            // Lerp clamps luma to 0..1 and maps it to 0.30..0.6. Black gives 0.30, white gives
            // 0.60, and luma 0.5 gives 0.45.
            float value =
                Mathf.Lerp(
                    0.30f,
                    0.6f,
                    luma);

            // Red and green are scaled slightly below blue for a faintly cool grey, and the source
            // alpha is kept. Luma 0.5 gives (0.432, 0.441, 0.45).
            return new Color(
                value * 0.96f,
                value * 0.98f,
                value,
                pixel.a);
        });

    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        Material[] sharedMaterials =
            renderer.sharedMaterials;

        foreach (Material material in sharedMaterials)
        {
            if (
                material == null
            )
                continue;

            if (
                material.HasProperty(
                    "_Color"
                )
            )
            {
                material.SetColor(
                    "_Color",
                    Color.white
                );
            }

            if (
                material.HasProperty(
                    "_Metallic"
                )
            )
                material.SetFloat(
                    "_Metallic",
                    0f
                );

            if (
                material.HasProperty(
                    "_Glossiness"
                )
            )
                material.SetFloat(
                    "_Glossiness",
                    0.02f
                );
        }
    }
}

/// <summary>
/// Copies any Texture, including one the CPU cannot read, into a new readable Texture2D by blitting
/// it to a temporary RenderTexture and reading the pixels back. It then runs transform on every
/// pixel. Returns the new texture, or null after logging when any step throws.
/// </summary>
private Texture2D CreateTransformedTexture(
    Texture source,
    string marker,
    Func<Color, Color> transform)
{
    // RenderTextureReadWrite.Default follows the project's colour space setting for the temporary
    // target.
    RenderTexture temporary =
        RenderTexture.GetTemporary(
            source.width,
            source.height,
            0,
            RenderTextureFormat.ARGB32,
            RenderTextureReadWrite.Default);

    // The active RenderTexture is saved so the finally block can restore it for the rest of the
    // frame's rendering.
    RenderTexture previous =
        RenderTexture.active;

    Texture2D transformed = null;

    try
    {
        // Blit copies on the GPU, which works even when the source texture is not readable by the
        // CPU.
        Graphics.Blit(source, temporary);
        RenderTexture.active = temporary;

        transformed = new Texture2D(
            source.width,
            source.height,
            TextureFormat.RGBA32,
            false);

        transformed.name =
            source.name + "_" + marker;

        // ReadPixels reads from the currently active RenderTexture, so the temporary must be made
        // active first.
        transformed.ReadPixels(
            new Rect(
                0,
                0,
                source.width,
                source.height),
            0,
            0);

        // GetPixels returns a copy. The edited array takes effect only through SetPixels, and
        // Apply(false, false) uploads it without mipmaps while keeping the texture readable.
        Color[] pixels = transformed.GetPixels();

        for (int i = 0; i < pixels.Length; i++)
            pixels[i] = transform(pixels[i]);

        transformed.SetPixels(pixels);
        transformed.Apply(false, false);

        // Copies the source's sampling settings so the result wraps and filters like the texture
        // it replaces.
        transformed.wrapMode = source.wrapMode;
        transformed.filterMode = source.filterMode;
        transformed.anisoLevel = source.anisoLevel;
        transformed.hideFlags = HideFlags.HideAndDontSave;
        DontDestroyOnLoad(transformed);

        return transformed;
    }
    catch (Exception exception)
    {
        // On failure a partly built texture is destroyed and null is returned, so callers must
        // handle null.
        Logger.LogWarning(
            $"Could not adjust texture {source.name}: " +
            exception.Message);

        if (transformed != null)
            Destroy(transformed);

        return null;
    }
    finally
    {
        // Runs on both the success and the failure path, so the active target is restored and the
        // temporary is always released.
        RenderTexture.active = previous;
        RenderTexture.ReleaseTemporary(temporary);
    }
}

/// <summary>
/// Clones each untagged material that has _Color and sets the clone's colour to BrightenColor of
/// its current colour with the given brightness.
/// </summary>
private static void TintRuntimeVisualOnce(
    GameObject visual,
    float brightness,
    string marker)
{
    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        Material[] sourceMaterials =
            renderer.sharedMaterials;

        bool changed = false;

        for (
            int i = 0;
            i < sourceMaterials.Length;
            i++
        )
        {
            Material sourceMaterial =
                sourceMaterials[i];

            if (sourceMaterial == null
                || sourceMaterial.name.IndexOf(
                    marker,
                    StringComparison.Ordinal
                ) >= 0
                || !sourceMaterial.HasProperty(
                    "_Color"
                ))
            {
                continue;
            }

            // Target-typed new, the same as new Material(sourceMaterial).
            Material material =
                new(sourceMaterial);

            material.name =
                sourceMaterial.name
                + "_"
                + marker;

            material.hideFlags =
                HideFlags.HideAndDontSave;

            material.SetColor(
                "_Color",
                BrightenColor(
                    material.GetColor("_Color"),
                    brightness
                )
            );

            sourceMaterials[i] =
                material;

            changed = true;
        }

        if (changed)
            renderer.sharedMaterials =
                sourceMaterials;
    }
}

/// <summary>
/// Adds amount to _Glossiness on clones and clamps the result to 0..1. Examples: 0.5 + 0.3 gives
/// 0.8, 0.9 + 0.3 gives 1, and 0.5 - 0.7 gives 0.
/// </summary>
private static void AdjustRuntimeGlossinessOnce(
    GameObject visual,
    float amount,
    string marker)
{
    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        Material[] sourceMaterials =
            renderer.sharedMaterials;

        bool changed = false;

        for (int i = 0; i < sourceMaterials.Length; i++)
        {
            Material sourceMaterial =
                sourceMaterials[i];

            if (
                sourceMaterial == null
                || sourceMaterial.name.IndexOf(
                    marker,
                    StringComparison.Ordinal
                ) >= 0
                || !sourceMaterial.HasProperty(
                    "_Glossiness"
                )
            )
            {
                continue;
            }

            Material material =
                new(sourceMaterial);

            material.name =
                sourceMaterial.name
                + "_"
                + marker;

            material.hideFlags =
                HideFlags.HideAndDontSave;

            material.SetFloat(
                "_Glossiness",
                Mathf.Clamp01(
                    material.GetFloat(
                        "_Glossiness"
                    ) + amount
                )
            );

            sourceMaterials[i] = material;
            changed = true;
        }

        if (changed)
            renderer.sharedMaterials =
                sourceMaterials;
    }
}

/// <summary>
/// Clones every non-null untagged material, whatever its shader. Each smoothness, metallic,
/// specular or reflection property that exists is zeroed, the gloss textures are cleared, and the
/// gloss-map keywords are disabled. Each setting is guarded by HasProperty so one routine covers
/// shaders that expose different property names.
/// </summary>
private static void ConfigureFullyMatteMaterialsOnce(
    GameObject visual,
    string marker)
{
    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        Material[] sourceMaterials =
            renderer.sharedMaterials;

        bool changed = false;

        for (
            int i = 0;
            i < sourceMaterials.Length;
            i++
        )
        {
            Material sourceMaterial =
                sourceMaterials[i];

            if (sourceMaterial == null
                || sourceMaterial.name.IndexOf(
                    marker,
                    StringComparison.Ordinal
                ) >= 0)
            {
                continue;
            }

            Material material =
                new(sourceMaterial);

            material.name =
                sourceMaterial.name
                + "_"
                + marker;

            material.hideFlags =
                HideFlags.HideAndDontSave;

            if (
                material.HasProperty(
                    "_Glossiness"
                )
            )
                material.SetFloat(
                    "_Glossiness",
                    0f
                );

            if (
                material.HasProperty(
                    "_Smoothness"
                )
            )
                material.SetFloat(
                    "_Smoothness",
                    0f
                );

            if (
                material.HasProperty(
                    "_GlossMapScale"
                )
            )
                material.SetFloat(
                    "_GlossMapScale",
                    0f
                );

            if (
                material.HasProperty(
                    "_Metallic"
                )
            )
                material.SetFloat(
                    "_Metallic",
                    0f
                );

            if (
                material.HasProperty(
                    "_Shininess"
                )
            )
                material.SetFloat(
                    "_Shininess",
                    0f
                );

            if (
                material.HasProperty(
                    "_SpecularHighlights"
                )
            )
                material.SetFloat(
                    "_SpecularHighlights",
                    0f
                );

            if (
                material.HasProperty(
                    "_EnvironmentReflections"
                )
            )
                material.SetFloat(
                    "_EnvironmentReflections",
                    0f
                );

            if (
                material.HasProperty(
                    "_Reflectivity"
                )
            )
                material.SetFloat(
                    "_Reflectivity",
                    0f
                );

            if (
                material.HasProperty(
                    "_SpecColor"
                )
            )
                material.SetColor(
                    "_SpecColor",
                    Color.black
                );

            if (
                material.HasProperty(
                    "_MetallicGlossMap"
                )
            )
                material.SetTexture(
                    "_MetallicGlossMap",
                    null
                );

            if (
                material.HasProperty(
                    "_SpecGlossMap"
                )
            )
                material.SetTexture(
                    "_SpecGlossMap",
                    null
                );

            if (
                material.HasProperty(
                    "_GlossMap"
                )
            )
                material.SetTexture(
                    "_GlossMap",
                    null
                );

            // Disabled on every clone regardless of the properties above, so variants that sample
            // a metallic or specular gloss map are not selected once those maps are cleared.
            material.DisableKeyword(
                "_METALLICGLOSSMAP"
            );

            material.DisableKeyword(
                "_SPECGLOSSMAP"
            );

            sourceMaterials[i] = material;
            changed = true;
        }

        if (changed)
            renderer.sharedMaterials =
                sourceMaterials;
    }
}

/// <summary>
/// Uses a fixed marker and clones every non-null material. Each clone's _Color is brightened by
/// 1.10, and _Metallic and _Glossiness are raised to at least 0.82 and 0.88. Values already higher
/// are kept, so metallic 0.3 becomes 0.82 while 0.95 stays 0.95.
/// </summary>
private static void PolishBronzeOnce(
    GameObject visual)
{
    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(
            true);

    foreach (Renderer renderer in renderers)
    {
        Material[] sourceMaterials =
            renderer.sharedMaterials;

        bool changed = false;

        for (
            int i = 0;
            i < sourceMaterials.Length;
            i++
        )
        {
            Material sourceMaterial =
                sourceMaterials[i];

            if (sourceMaterial == null
                || sourceMaterial.name.IndexOf(
                    "MivorioPolishedBronze",
                    StringComparison.Ordinal
                ) >= 0)
            {
                continue;
            }

            Material material =
                new(sourceMaterial);

            material.name =
                sourceMaterial.name
                + "_MivorioPolishedBronze";

            material.hideFlags =
                HideFlags.HideAndDontSave;

            if (
                material.HasProperty(
                    "_Color"
                )
            )
            {
                material.SetColor(
                    "_Color",
                    BrightenColor(
                        material.GetColor(
                            "_Color"
                        ),
                        1.10f
                    )
                );
            }

            if (
                material.HasProperty(
                    "_Metallic"
                )
            )
            {
                material.SetFloat(
                    "_Metallic",
                    Mathf.Max(
                        material.GetFloat(
                            "_Metallic"
                        ),
                        0.82f
                    )
                );
            }

            if (
                material.HasProperty(
                    "_Glossiness"
                )
            )
            {
                material.SetFloat(
                    "_Glossiness",
                    Mathf.Max(
                        material.GetFloat(
                            "_Glossiness"
                        ),
                        0.88f
                    )
                );
            }

            sourceMaterials[i] =
                material;

            changed = true;
        }

        if (changed)
            renderer.sharedMaterials =
                sourceMaterials;
    }
}

/// <summary>
/// Same floor-raising as PolishBronzeOnce, but only for materials whose name contains
/// materialNameContains, and with the caller's metallic and glossiness floors and marker. A null
/// visual returns at once.
/// </summary>
private static void PolishNamedMetalOnce(
    GameObject visual,
    string materialNameContains,
    float metallic,
    float glossiness,
    string marker)
{
    if (visual == null)
        return;

    Renderer[] renderers =
        visual.GetComponentsInChildren<Renderer>(true);

    foreach (Renderer renderer in renderers)
    {
        Material[] sourceMaterials =
            renderer.sharedMaterials;

        bool changed = false;

        for (
            int i = 0;
            i < sourceMaterials.Length;
            i++
        )
        {
            Material sourceMaterial =
                sourceMaterials[i];

            // The name filter ignores case ("iron" matches "Rusty_IRON_mat"), while the marker
            // check is case-sensitive.
            if (
                sourceMaterial == null
                || sourceMaterial.name.IndexOf(
                       materialNameContains,
                       StringComparison.OrdinalIgnoreCase
                   ) < 0
                || sourceMaterial.name.IndexOf(
                       marker,
                       StringComparison.Ordinal
                   ) >= 0
            )
            {
                continue;
            }

            Material material =
                new Material(
                    sourceMaterial
                );

            material.name =
                sourceMaterial.name
                + "_" + marker;

            material.hideFlags =
                HideFlags.HideAndDontSave;

            if (
                material.HasProperty(
                    "_Metallic"
                )
            )
            {
                material.SetFloat(
                    "_Metallic",
                    Mathf.Max(
                        material.GetFloat(
                            "_Metallic"
                        ),
                        metallic
                    )
                );
            }

            if (
                material.HasProperty(
                    "_Glossiness"
                )
            )
            {
                material.SetFloat(
                    "_Glossiness",
                    Mathf.Max(
                        material.GetFloat(
                            "_Glossiness"
                        ),
                        glossiness
                    )
                );
            }

            sourceMaterials[i] =
                material;

            changed = true;
        }

        if (changed)
        {
            renderer.sharedMaterials =
                sourceMaterials;
        }
    }
}

/// <summary>
/// Finds the first material whose name contains "glass" on the Mivorio_MedievalBottle prefab. Its
/// shader, keywords, render queue and blend state are applied to clones of the visual's glass-named
/// materials, which keep their own textures and tint before the polish values are set. If the
/// prefab or such a material is not found, it logs and leaves the visual unchanged.
/// </summary>
private void ConfigureOriginalCrystalGlassOnce(GameObject visual)
{
    GameObject original = FindZNetPrefab("Mivorio_MedievalBottle");
    Material originalGlass = null;

    if (original != null)
    {
        // The inner break only leaves the material loop, and the check below stops the renderer
        // loop, so the first match in renderer order and then slot order wins.
        foreach (Renderer renderer in original.GetComponentsInChildren<Renderer>(true))
        {
            foreach (Material material in renderer.sharedMaterials)
            {
                if (material != null &&
                    material.name.IndexOf("glass", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    originalGlass = material;
                    break;
                }
            }

            if (originalGlass != null)
                break;
        }
    }

    if (originalGlass == null)
    {
        Logger.LogWarning("Could not find the Medieval Bottle glass shader for " + visual.name + ".");
        return;
    }

    // These texture slots are read from the source before the shader swap and written back
    // afterwards, only where the new shader has a property of the same name.
    string[] textureProperties =
    {
        "_MainTex", "_BumpMap", "_MetallicGlossMap", "_SpecGlossMap",
        "_EmissionMap", "_OcclusionMap", "_ParallaxMap", "_DetailAlbedoMap",
        "_DetailNormalMap"
    };

    // Float render-state settings copied from the bottle glass only where both materials define
    // them.
    string[] rendererProperties =
    {
        "_Mode", "_Surface", "_Blend", "_SrcBlend", "_DstBlend", "_ZWrite",
        "_Cull", "_AlphaToMask"
    };

    foreach (Renderer renderer in visual.GetComponentsInChildren<Renderer>(true))
    {
        Material[] materials = renderer.sharedMaterials;
        bool changed = false;

        for (int i = 0; i < materials.Length; i++)
        {
            Material source = materials[i];

            if (source == null ||
                source.name.IndexOf("MivorioOriginalPolishedCrystal", StringComparison.Ordinal) >= 0 ||
                source.name.IndexOf("glass", StringComparison.OrdinalIgnoreCase) < 0)
            {
                continue;
            }

            Dictionary<string, Texture> textures = new Dictionary<string, Texture>();

            foreach (string property in textureProperties)
            {
                if (source.HasProperty(property))
                    textures[property] = source.GetTexture(property);
            }

            // The colour is read from the source before any change, with white when _Color is
            // absent, and is later brightened for the new tint.
            Color sourceColor = source.HasProperty("_Color") ? source.GetColor("_Color") : Color.white;
            Material material = new Material(source);
            material.name = source.name + "_MivorioOriginalPolishedCrystal";
            material.hideFlags = HideFlags.HideAndDontSave;

            material.shader = originalGlass.shader;
            // Assigning the whole array replaces the source's keywords with the bottle's.
            material.shaderKeywords = originalGlass.shaderKeywords;
            // The render queue is copied so the clone is drawn in the same queue as the bottle's
            // glass.
            material.renderQueue = originalGlass.renderQueue;

            foreach (string rendererProperty in rendererProperties)
            {
                if (originalGlass.HasProperty(rendererProperty) &&
                    material.HasProperty(rendererProperty))
                {
                    material.SetFloat(rendererProperty, originalGlass.GetFloat(rendererProperty));
                }
            }

            foreach (KeyValuePair<string, Texture> pair in textures)
            {
                if (material.HasProperty(pair.Key))
                    material.SetTexture(pair.Key, pair.Value);
            }

            if (material.HasProperty("_Glossiness")) material.SetFloat("_Glossiness", 0.94f);
            if (material.HasProperty("_Smoothness")) material.SetFloat("_Smoothness", 0.94f);
            if (material.HasProperty("_GlossMapScale")) material.SetFloat("_GlossMapScale", 0.94f);
            if (material.HasProperty("_Metallic")) material.SetFloat("_Metallic", 0.05f);
            if (material.HasProperty("_Color"))
            {
                Color polished = BrightenColor(sourceColor, 1.12f);
                // Alpha is fixed at 0.62 whatever the source alpha was.
                polished.a = 0.62f;
                material.SetColor("_Color", polished);
            }

            if (material.HasProperty("_SpecColor"))
                material.SetColor("_SpecColor", new Color(0.85f, 1f, 0.98f, 1f));

            if (material.HasProperty("_EmissionColor"))
            {
                material.SetColor("_EmissionColor", new Color(0.08f, 0.34f, 0.31f, 1f));
                // This must come after the keyword assignment above, which would otherwise drop
                // _EMISSION again.
                material.EnableKeyword("_EMISSION");
            }

            materials[i] = material;
            changed = true;
        }

        if (changed)
            renderer.sharedMaterials = materials;
    }
}
/// <summary>
/// Returns cached when it is not null. Otherwise it decodes the packaged image, resamples it to
/// 256x256, and wraps it in a sprite with a centred pivot at 100 pixels per unit. The method does
/// not store the result, so caching works only if the caller keeps the sprite and passes it back. A
/// missing or undecodable file logs a warning and returns null.
/// </summary>
private Sprite LoadPackagedIcon(
    string pluginDir,
    string fileName,
    string iconName,
    Sprite cached = null)
{
    if (cached != null)
        return cached;

    byte[] bytes =
        LoadPackagedBytes(pluginDir, fileName);

    if (bytes == null)
    {
        Logger.LogWarning(
            "Packaged " + iconName
            + " file was not found."
        );

        return null;
    }

    Texture2D source =
        new(2, 2, TextureFormat.RGBA32, false);

    if (!source.LoadImage(bytes))
    {
        Object.Destroy(source);

        Logger.LogWarning(
            "Could not decode packaged "
            + iconName + "."
        );

        return null;
    }

    // Blit stretches the source to fill 256x256, so every icon comes out at that size. A 512x256
    // image is squashed to square.
    RenderTexture temporary =
        RenderTexture.GetTemporary(
            256,
            256,
            0,
            RenderTextureFormat.ARGB32
        );

    RenderTexture previous =
        RenderTexture.active;

    Graphics.Blit(source, temporary);

    RenderTexture.active = temporary;

    Texture2D icon =
        new(
            256,
            256,
            TextureFormat.RGBA32,
            false
        );

    icon.ReadPixels(
        new Rect(0, 0, 256, 256),
        0,
        0
    );

    // Uploads the read-back pixels. The texture was created without a mip chain, so no mipmaps are
    // made.
    icon.Apply();
    RenderTexture.active = previous;
    RenderTexture.ReleaseTemporary(temporary);
    // The decoded source was only needed for the blit and is destroyed once its pixels are copied.
    Object.Destroy(source);

    icon.name = iconName + "_Texture";

    icon.hideFlags =
        HideFlags.HideAndDontSave;

    Sprite sprite =
        Sprite.Create(
            icon,
            new Rect(0, 0, 256, 256),
            new Vector2(0.5f, 0.5f),
            100f
        );

    sprite.name = iconName;

    sprite.hideFlags =
        HideFlags.HideAndDontSave;

    return sprite;
}
/// <summary>
/// Builds the Mivorio_Stone_Throne piece once. It clones the stone decor template for its gameplay
/// components, hides that clone's mesh and removes its colliders, adds the bundle model as a child,
/// and fits one BoxCollider to the model. The prefab is registered only when every step succeeds.
/// </summary>
private void LoadRockThronePrefab(string pluginDir)
{
    if (
        ContainsPrefab(
            _loadedPrefabs,
            "Mivorio_Stone_Throne"
        )
    )
    {
        return;
    }

    // The bundle is kept in a field, and LoadAsset below reads the model from it.
    _rockThroneBundle =
        LoadPackagedBundle(
            pluginDir,
            "MivorioRockThrone.aichothrone"
        );

    if (_rockThroneBundle == null)
    {
        Logger.LogWarning(
            "Could not load packaged rock throne bundle."
        );

        return;
    }

    GameObject visualSource =
        _rockThroneBundle.LoadAsset<GameObject>(
            "RockThrone_Model"
        );

    if (visualSource == null)
    {
        Logger.LogWarning(
            "Rock throne bundle does not contain RockThrone_Model."
        );

        return;
    }

    GameObject collisionTemplate =
        _decorTemplateStone;

    // Without the template nothing is registered, so a later call can still build the throne once
    // the template exists.
    if (collisionTemplate == null)
    {
        Logger.LogWarning(
            "Rock throne skipped because Mivorio_DecorTemplate_Stone was not ready yet."
        );

        return;
    }

    // The container is created once, inactive and kept across scenes. Objects under it stay
    // inactive in the hierarchy, so the prefabs do not appear or run in the world.
    if (_runtimePrefabContainer == null)
    {
        _runtimePrefabContainer =
            new GameObject(
                "Mivorio_RuntimePrefabs"
            );

        _runtimePrefabContainer.SetActive(
            false
        );

        DontDestroyOnLoad(
            _runtimePrefabContainer
        );
    }

    // The template is deactivated before cloning so the clone starts inactive and its components'
    // Awake does not run. The finally block restores the template's own state even if Instantiate
    // throws.
    bool templateWasActive =
        collisionTemplate.activeSelf;

    collisionTemplate.SetActive(false);

    GameObject root;

    try
    {
        root =
            Object.Instantiate(
                collisionTemplate
            );
    }
    finally
    {
        collisionTemplate.SetActive(
            templateWasActive
        );
    }

    root.name =
        "Mivorio_Stone_Throne";

    root.SetActive(false);

    // Passing false keeps local values, which are then reset so the root sits at the container's
    // origin.
    root.transform.SetParent(
        _runtimePrefabContainer.transform,
        false
    );

    root.transform.localPosition =
        Vector3.zero;

    root.transform.localRotation =
        Quaternion.identity;

    root.transform.localScale =
        Vector3.one;

    // Hide the cloned stone mesh.
    foreach (
        Renderer renderer
        in root.GetComponentsInChildren<Renderer>(
            true
        )
    )
    {
        renderer.enabled = false;
    }

    // DestroyImmediate removes the template's colliders now rather than at frame end, so only the
    // fitted BoxCollider added below remains.
    foreach (
        Collider collider
        in root.GetComponentsInChildren<Collider>(
            true
        )
    )
    {
        Object.DestroyImmediate(collider);
    }

    // Same inactive-clone approach as the template, applied to the bundle model.
    bool visualSourceWasActive =
        visualSource.activeSelf;

    visualSource.SetActive(false);

    GameObject visual;

    try
    {
        visual =
            Object.Instantiate(
                visualSource
            );
    }
    finally
    {
        visualSource.SetActive(
            visualSourceWasActive
        );
    }

    visual.name =
        "RockThrone_Visual";

    visual.transform.SetParent(
        root.transform,
        false
    );

    visual.transform.localPosition =
        Vector3.zero;

    visual.transform.localRotation =
        Quaternion.identity;

    visual.transform.localScale =
        Vector3.one;

    foreach (
        Collider collider
        in visual.GetComponentsInChildren<Collider>(
            true
        )
    )
    {
        Object.DestroyImmediate(collider);
    }

    foreach (
        Renderer renderer
        in visual.GetComponentsInChildren<Renderer>(
            true
        )
    )
    {
        // Switches on every model renderer, including any disabled in the bundle asset, so the
        // whole mesh is visible.
        renderer.enabled = true;
    }

    // The visual is active itself but stays inactive in the hierarchy until the root is activated
    // below.
    visual.SetActive(true);

    Bounds bounds =
        CalculateRendererBounds(
            visual
        );

    BoxCollider throneCollider =
        root.AddComponent<BoxCollider>();

    // BoxCollider center and size are in the root's local space. The visual sits at the root's
    // origin with identity rotation and scale.
    throneCollider.center =
        bounds.center;

    throneCollider.size =
        bounds.size;

    // The result is used without a null check, so the template must carry a Piece component.
    Piece piece =
        root.GetComponent<Piece>();

    piece.m_name =
        "Throne of Rock";

    piece.m_description =
        "A massive throne carved from ancient stone.";

    piece.m_category =
        Piece.PieceCategory.BuildingStonecutter;

    piece.m_icon =
        LoadRockThroneIcon(
            pluginDir
        );

    // Adding to _loadedPrefabs is what makes the ContainsPrefab check at the top skip later calls.
    _loadedPrefabs.Add(root);
    _piecePrefabs.Add(root);

    EnsurePieceConfig(root);

    // The root is activated only after setup. It still stays inactive in the hierarchy because the
    // container is inactive.
    root.SetActive(true);

    Logger.LogInfo(
        "Loaded decorative rock throne prefab using "
        + collisionTemplate.name
        + " as its gameplay template."
    );
}

    }
}
