/*
 * Holds the plugin's shared state in readonly collections: name-keyed lookup tables, lists of
 * prefabs, and int-keyed sets. Readonly fixes only the collection references, so other parts of
 * the partial class can still add to or clear their contents.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;

namespace DalbeVel
{
    public partial class DalbeVelPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// OrdinalIgnoreCase makes names that differ only in letter case, such as "Wall" and
        /// "wall", share one entry.
        /// </summary>
        private readonly Dictionary<string, PieceConfig> _pieceConfigs = new Dictionary<string, PieceConfig>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, RuntimePieceDefinition> _runtimePieceDefinitions = new Dictionary<string, RuntimePieceDefinition>(StringComparer.OrdinalIgnoreCase);
        private readonly List<GameObject> _loadedPrefabs = new List<GameObject>();
        private readonly List<GameObject> _piecePrefabs = new List<GameObject>();
        private readonly List<GameObject> _itemPrefabs = new List<GameObject>();
        /// <summary>
        /// Being a HashSet, this holds each Shader once, however often it is added.
        /// </summary>
        private readonly HashSet<Shader> _cachedShaders = new HashSet<Shader>();
        /// <summary>
        /// Unlike the piece-name tables, shader names compare with Ordinal, so keys are
        /// case-sensitive.
        /// </summary>
        private readonly Dictionary<string, Shader> _vanillaShaderByName = new Dictionary<string, Shader>(StringComparer.Ordinal);
        private readonly Dictionary<int, Texture2D> _skeletonTextureCopies = new Dictionary<int, Texture2D>();
        /// <summary>
        /// These int sets each record a key at most once.
        /// </summary>
        private readonly HashSet<int> _scaledSkeletonPrefabs = new HashSet<int>();
        private readonly HashSet<int> _scaledAlcoholPrefabs = new HashSet<int>();
        private readonly HashSet<int> _groundedSkeletonPrefabs = new HashSet<int>();
        private readonly HashSet<int> _configuredStatueMaterials = new HashSet<int>();
        private readonly HashSet<int> _configuredFaceMaterials = new HashSet<int>();
        /// <summary>
        /// Icon and effect keys ignore case, like the piece tables.
        /// </summary>
        private readonly Dictionary<string, Sprite> _pieceIconOverrides = new Dictionary<string, Sprite>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, GameObject> _scaledEffectPrefabCache = new Dictionary<string, GameObject>(StringComparer.OrdinalIgnoreCase);
    }
}
