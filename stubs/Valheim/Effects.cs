// Stand-in of the game (assembly_valheim): EffectList and EffectList.EffectData, the lists of
// sound and visual effect prefabs (sfx_/vfx_) that pieces play when placed, hit or destroyed.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Create walks m_effectPrefabs, skipping null, disabled or prefab-less entries and those of
/// another variant (an entry or request of -1 matches any). It spawns each remaining effect at
/// basePos, or at a descendant of baseParent that FindChild finds depth-first by name. It then
/// applies parent rotation or a random yaw, scale and parenting, and ensures a TimedDestruction
/// that destroys it after m_timeout seconds (5 by default).
/// </summary>
[Serializable]
public class EffectList
{
    [Serializable]
    public class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public int m_variant = -1;
        public bool m_attach;
        public bool m_follow;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_multiplyParentVisualScale;
        public bool m_randomRotation;
        public bool m_scale;
        public string m_childTransform = "";
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    /// <summary>Instantiates each enabled effect (of the variant, when one is asked) at the position,
    /// and returns the objects made.</summary>
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        List<GameObject> created = new List<GameObject>();
        if (m_effectPrefabs == null)
        {
            return created.ToArray();
        }
        foreach (EffectData effectData in m_effectPrefabs)
        {
            if (effectData == null || !effectData.m_enabled || effectData.m_prefab == null)
            {
                continue;
            }
            if (variant >= 0 && effectData.m_variant >= 0 && variant != effectData.m_variant)
            {
                continue;
            }

            Transform parent = baseParent;
            Vector3 position = basePos;
            Quaternion rotation = baseRot;
            if (!string.IsNullOrEmpty(effectData.m_childTransform) && baseParent != null)
            {
                Transform child = FindChild(baseParent, effectData.m_childTransform);
                if (child != null)
                {
                    parent = child;
                    position = child.position;
                }
            }
            if (effectData.m_inheritParentRotation && parent != null)
            {
                rotation = parent.rotation;
            }
            if (effectData.m_randomRotation)
            {
                rotation = Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f);
            }

            GameObject effect = UnityEngine.Object.Instantiate(effectData.m_prefab, position, rotation);
            if (effect.GetComponent<TimedDestruction>() == null)
            {
                effect.AddComponent<TimedDestruction>();
            }
            if (effectData.m_scale)
            {
                effect.transform.localScale = (baseParent != null && effectData.m_inheritParentScale)
                    ? baseParent.localScale * scale
                    : new Vector3(scale, scale, scale);
            }
            else if (effectData.m_inheritParentScale && baseParent != null)
            {
                effect.transform.localScale = baseParent.localScale;
            }
            if ((effectData.m_attach || effectData.m_follow) && parent != null)
            {
                effect.transform.SetParent(parent, true);
            }
            created.Add(effect);
        }
        return created.ToArray();
    }

    private static Transform FindChild(Transform root, string name)
    {
        for (int i = 0; i < root.childCount; i++)
        {
            Transform child = root.GetChild(i);
            if (child.name == name)
            {
                return child;
            }
            Transform found = FindChild(child, name);
            if (found != null)
            {
                return found;
            }
        }
        return null;
    }
}

/// <summary>Removes its object a while after it starts (effects and fragments).</summary>
public class TimedDestruction : MonoBehaviour
{
    public float m_timeout = 5f;

    private void Start()
    {
        StartCoroutine(DestroyLater());
    }

    private System.Collections.IEnumerator DestroyLater()
    {
        yield return new WaitForSeconds(m_timeout);
        UnityEngine.Object.Destroy(gameObject);
    }
}
