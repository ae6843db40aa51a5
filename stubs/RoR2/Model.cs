// Stand-in for the game's character models: CharacterModel (renderer infos, the held items' displays
// from its rule set, visibility), skins (SkinDef applies its materials, meshes and activations; the
// skin controller puts on the body's skin), the child locator, item display rules, the ragdoll,
// spring bones, temporary overlays and animator parameter names.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace RoR2
{
    public class CharacterModel : MonoBehaviour
    {
        [Serializable]
        public struct RendererInfo
        {
            public Renderer renderer;
            public Material defaultMaterial;
            public string defaultMaterialAddress;
            public ShadowCastingMode defaultShadowCastingMode;
        }

        public CharacterBody body;
        public ItemDisplayRuleSet itemDisplayRuleSet;
        public RendererInfo[] baseRendererInfos = new RendererInfo[0];
        public bool autoPopulateLightInfos = true;
        public int invisibilityCount;
        public bool isVisible => invisibilityCount <= 0;
        // The held items' display objects, each with its item and the child it sits on.
        public readonly List<(ItemIndex item, string childName, GameObject instance)> itemDisplays = new List<(ItemIndex, string, GameObject)>();

        private void Awake()
        {
            foreach (var info in baseRendererInfos)
            {
                if (info.renderer && info.defaultMaterial) info.renderer.sharedMaterial = info.defaultMaterial;
            }
        }

        private void Start()
        {
            if (!body) return;
            body.onInventoryChanged += UpdateItemDisplay;
            UpdateItemDisplay();
        }

        // Each held item shows its rules: a copy of the follower prefab on the child the rule names,
        // at the rule's local position, angles and scale. An item no longer held loses its displays.
        private void UpdateItemDisplay()
        {
            var inventory = body.inventory;
            var locator = GetComponent<ChildLocator>();
            foreach (var group in itemDisplayRuleSet ? itemDisplayRuleSet.keyAssetRuleGroups : new ItemDisplayRuleSet.KeyAssetRuleGroup[0])
            {
                var item = group.keyAsset as ItemDef;
                if (!item || group.displayRuleGroup.isEmpty) continue;
                bool shown = itemDisplays.Any(d => d.item == item.itemIndex);
                if (!inventory || inventory.GetItemCount(item) <= 0)
                {
                    foreach (var display in itemDisplays.Where(d => d.item == item.itemIndex)) Destroy(display.instance);
                    itemDisplays.RemoveAll(d => d.item == item.itemIndex);
                    continue;
                }
                foreach (var rule in group.displayRuleGroup.rules)
                {
                    var parent = locator ? locator.FindChild(rule.childName) : null;
                    if (rule.ruleType == ItemDisplayRuleType.ParentedPrefab && !shown && rule.followerPrefab && parent)
                    {
                        var instance = Instantiate(rule.followerPrefab, parent);
                        instance.transform.localPosition = rule.localPos;
                        instance.transform.localRotation = Quaternion.Euler(rule.localAngles);
                        instance.transform.localScale = rule.localScale;
                        itemDisplays.Add((item.itemIndex, rule.childName, instance));
                    }
                }
            }
        }
    }

    public class SkinDef : ScriptableObject
    {
        [Serializable]
        public struct MeshReplacement
        {
            public Renderer renderer;
            public Mesh mesh;
        }

        [Serializable]
        public struct GameObjectActivation
        {
            public GameObject gameObject;
            public bool shouldActivate;
        }

        [Serializable]
        public struct ProjectileGhostReplacement
        {
        }

        [Serializable]
        public struct MinionSkinReplacement
        {
        }

        public GameObject rootObject;
        public SkinDef[] baseSkins = new SkinDef[0];
        public Sprite icon;
        public string nameToken;
        public string label;
        public UnlockableDef unlockableDef;
        public CharacterModel.RendererInfo[] rendererInfos = new CharacterModel.RendererInfo[0];
        public MeshReplacement[] meshReplacements = new MeshReplacement[0];
        public GameObjectActivation[] gameObjectActivations = new GameObjectActivation[0];
        public ProjectileGhostReplacement[] projectileGhostReplacements = new ProjectileGhostReplacement[0];
        public MinionSkinReplacement[] minionSkinReplacements = new MinionSkinReplacement[0];

        // Applies the skin to a model: its own copy or the rootObject it was made for. Renderers are
        // matched by their path under the root, so a skin made on a prefab applies to its instances.
        public void Apply(GameObject modelObject)
        {
            foreach (var b in baseSkins ?? new SkinDef[0]) if (b) b.Apply(modelObject);
            var characterModel = modelObject.GetComponent<CharacterModel>();
            var infos = (rendererInfos ?? new CharacterModel.RendererInfo[0]).Select(i => { i.renderer = Find(modelObject, i.renderer); return i; }).Where(i => i.renderer).ToArray();
            if (characterModel && infos.Length > 0) characterModel.baseRendererInfos = infos;
            foreach (var info in infos) info.renderer.sharedMaterial = info.defaultMaterial;
            foreach (var replacement in meshReplacements ?? new MeshReplacement[0])
            {
                var renderer = Find(modelObject, replacement.renderer);
                if (renderer is SkinnedMeshRenderer skinned) skinned.sharedMesh = replacement.mesh;
                else if (renderer && renderer.GetComponent<MeshFilter>()) renderer.GetComponent<MeshFilter>().sharedMesh = replacement.mesh;
            }
            foreach (var activation in gameObjectActivations ?? new GameObjectActivation[0])
            {
                var go = Find(modelObject, activation.gameObject ? activation.gameObject.transform : null);
                if (go) go.gameObject.SetActive(activation.shouldActivate);
            }
        }

        private T Find<T>(GameObject modelObject, T part) where T : Component
        {
            if (!part) return null;
            if (part.transform.IsChildOf(modelObject.transform)) return part;
            if (!rootObject || !part.transform.IsChildOf(rootObject.transform)) return null;
            var path = new List<string>();
            for (var t = part.transform; t != rootObject.transform; t = t.parent) path.Insert(0, t.name);
            var found = path.Count == 0 ? modelObject.transform : modelObject.transform.Find(string.Join("/", path));
            return found ? found.GetComponent<T>() : null;
        }
    }

    public class ModelSkinController : MonoBehaviour
    {
        public SkinDef[] skins = new SkinDef[0];
        public CharacterModel characterModel => GetComponent<CharacterModel>();

        // The model puts on its body's skin from the loadout.
        private void Start()
        {
            var body = characterModel ? characterModel.body : null;
            if (body && body.skinIndex < skins.Length) skins[body.skinIndex].Apply(gameObject);
        }
    }

    public class ChildLocator : MonoBehaviour
    {
        [Serializable]
        public struct NameTransformPair
        {
            public string name;
            public Transform transform;
        }

        [SerializeField] private NameTransformPair[] transformPairs = new NameTransformPair[0];
        public int Count => transformPairs.Length;

        public int FindChildIndex(string childName) => Array.FindIndex(transformPairs, p => p.name == childName);
        public Transform FindChild(string childName)
        {
            int i = FindChildIndex(childName);
            return i >= 0 ? transformPairs[i].transform : null;
        }
    }

    public enum ItemDisplayRuleType { ParentedPrefab, LimbMask }

    [Flags]
    public enum LimbFlags { None = 0, Head = 1, RightArm = 2, LeftArm = 4, RightCalf = 8, LeftCalf = 16 }

    [Serializable]
    public struct ItemDisplayRule
    {
        public ItemDisplayRuleType ruleType;
        public GameObject followerPrefab;
        public string followerPrefabAddress;
        public string childName;
        public Vector3 localPos;
        public Vector3 localAngles;
        public Vector3 localScale;
        public LimbFlags limbMask;
    }

    [Serializable]
    public struct DisplayRuleGroup
    {
        public ItemDisplayRule[] rules;
        public bool isEmpty => rules == null || rules.Length == 0;
    }

    public class ItemDisplayRuleSet : ScriptableObject
    {
        [Serializable]
        public struct KeyAssetRuleGroup
        {
            public UnityEngine.Object keyAsset;
            public DisplayRuleGroup displayRuleGroup;
        }

        public KeyAssetRuleGroup[] keyAssetRuleGroups = new KeyAssetRuleGroup[0];
    }

    // On death, the listed bones go limp: their rigidbodies wake and take the push.
    public class RagdollController : MonoBehaviour
    {
        public Transform[] bones = new Transform[0];
        public bool ragdolled { get; private set; }

        public void BeginRagdoll(Vector3 force)
        {
            ragdolled = true;
            var animator = GetComponent<Animator>();
            if (animator) animator.enabled = false;
            foreach (var bone in bones)
            {
                var body = bone ? bone.GetComponent<Rigidbody>() : null;
                if (!body) continue;
                body.isKinematic = false;
                // The push is shared between the bones.
                body.AddForce(force / bones.Length, ForceMode.Impulse);
            }
        }
    }

    // Spring bones: each bone in the chain under the root lags behind its rest pose and springs back.
    public class DynamicBone : MonoBehaviour
    {
        public Transform m_Root;
        public float m_UpdateRate = 60f;
        public float m_Damping = 0.1f;
        public float m_Elasticity = 0.1f;
        public float m_Stiffness = 0.1f;
        public float m_Inert;
        public AnimationCurve m_ElasticityDistrib, m_StiffnessDistrib;
        public Vector3 m_Gravity;
        public Vector3 m_Force;
        public List<Transform> m_Exclusions;

        private class Particle
        {
            public Transform transform;
            public Vector3 position, previous;
        }

        private List<Particle> m_Particles = new List<Particle>();
        private Vector3 lastRootPosition;

        private void Start()
        {
            if (!m_Root) return;
            Add(m_Root);
            lastRootPosition = transform.position;
        }

        private void Add(Transform bone)
        {
            m_Particles.Add(new Particle { transform = bone, position = bone.position, previous = bone.position });
            foreach (Transform child in bone)
            {
                if (m_Exclusions == null || !m_Exclusions.Contains(child)) Add(child);
            }
        }

        private void LateUpdate()
        {
            if (m_Particles.Count == 0) return;
            var moved = transform.position - lastRootPosition;
            lastRootPosition = transform.position;
            // The root stays where the pose puts it; each bone below keeps part of its own momentum,
            // lags behind the body's movement by its inertia, is pulled back toward its pose by its
            // elasticity, and strays from the pose at most a share of its length that stiffness sets.
            foreach (var p in m_Particles.Skip(1))
            {
                var rest = p.transform.position;
                var velocity = (p.position - p.previous) * (1f - m_Damping);
                p.previous = p.position;
                p.position += velocity + moved * m_Inert + (m_Gravity + m_Force) * Time.deltaTime * Time.deltaTime;
                p.position += (rest - p.position) * m_Elasticity;
                float reach = Vector3.Distance(rest, p.transform.parent.position) * (1f - m_Stiffness) * 2f;
                if ((p.position - rest).magnitude > reach) p.position = rest + (p.position - rest).normalized * reach;
                p.transform.position = p.position;
            }
        }
    }

    // Named by a using static in the mod; nothing of it is called.
    public class TemporaryOverlayInstance { }

    public static class AnimationParameters
    {
        public static readonly int aimWeight = "aimWeight".GetHashCode();
    }
}
