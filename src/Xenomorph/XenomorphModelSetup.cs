/*
 * Prepares a character body prefab's model for death physics, secondary motion and a tail-sweep
 * attack. Apply finds the model through the ModelLocator and keeps it as a corpse. It borrows
 * Commando's camera params when none are set, then runs ragdoll, spring-bone, sweep-hitbox and
 * hurtbox-centering setup on the same model transform. Rig bones are found by name under one
 * shared prefix with a recursive depth-first search. FreezeSpringBones is a separate public entry
 * point that halts the tail motion component and every DynamicBone on the model.
 */
using System.Collections.Generic;
using R2API;
using RoR2;
using UnityEngine;

namespace Xenomorph
{
    internal static class XenomorphModelSetup
    {
        /// <summary>
        /// Prepended to every rig bone name searched here; CollectNonBones also uses it to tell rig
        /// bones apart from other children.
        /// </summary>
        private const string BonePrefix = "XenosBiped_";

        public static void Apply(GameObject bodyPrefab)
        {
            var modelLocator = bodyPrefab.GetComponent<ModelLocator>();
            var model = modelLocator ? modelLocator.modelTransform : null;
            // Without a model none of the setup steps below run, so the body gets no ragdoll
            // filtering, springs, sweep hitbox or hurtbox centering.
            if (!model)
            {
                XenomorphMain.LogError("XenomorphBody has no model; skipping ragdoll/spring bone setup.");
                return;
            }

            // These keep the model in the scene after the body dies, which the ragdoll prepared
            // below needs.
            modelLocator.preserveModel = true;
            modelLocator.noCorpse = false;

            var cameraTargetParams = bodyPrefab.GetComponent<CameraTargetParams>();
            // Existing camera params are left alone; only a missing value is filled from the
            // Commando prefab.
            if (cameraTargetParams && !cameraTargetParams.cameraParams)
            {
                var commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                var commandoParams = commando ? commando.GetComponent<CameraTargetParams>() : null;
                if (commandoParams)
                {
                    cameraTargetParams.cameraParams = commandoParams.cameraParams;
                }
                else
                {
                    XenomorphMain.LogWarning("Could not borrow Commando's camera params; death may not ragdoll.");
                }
            }

            SetupRagdoll(model);
            SetupSpringBones(model);
            SetupSweepHitbox(model);
            CenterHurtBoxes(model);
        }

        /// <summary>
        /// Moves each hurtbox transform so its collider's center sits at the local origin, and
        /// leaves the collider and the children where they were in world space.
        /// </summary>
        private static void CenterHurtBoxes(Transform model)
        {
            foreach (var hurtBox in model.GetComponentsInChildren<HurtBox>(true))
            {
                var collider = hurtBox.GetComponent<Collider>();
                Vector3 center;
                switch (collider)
                {
                    case CapsuleCollider c: center = c.center; c.center = Vector3.zero; break;
                    case BoxCollider c: center = c.center; c.center = Vector3.zero; break;
                    case SphereCollider c: center = c.center; c.center = Vector3.zero; break;
                    // Hurtboxes with no collider, or with a collider of another shape, are left
                    // untouched.
                    default: continue;
                }

                if (center == Vector3.zero)
                {
                    continue;
                }

                var root = hurtBox.transform;
                // Child world positions are captured first, because moving the root below drags
                // its children with it.
                var children = new List<(Transform transform, Vector3 position)>();
                foreach (Transform child in root)
                {
                    children.Add((child, child.position));
                }

                // TransformPoint uses the root's transform before the move, so the new origin
                // lands on the old collider center. For example, a capsule center of (0, 0.5, 0)
                // moves the root half a local unit up, and the zeroed center keeps the capsule
                // where it was.
                root.position = root.TransformPoint(center);
                foreach (var (child, position) in children)
                {
                    child.position = position;
                }
            }
        }

        private static void SetupSweepHitbox(Transform model)
        {
            // aim-origin hitboxes anchor to HitboxAim (the aim pitch/yaw pivot), not directly to the model.
            var childLocator = model.GetComponent<ChildLocator>();
            var aimParent = childLocator ? childLocator.FindChild("HitboxAim") : null;
            if (!aimParent)
            {
                XenomorphMain.LogWarning("HitboxAim not found; Tail Sweep hitbox will follow the model instead of the aim.");
                // The fallback parent still gets the world-size compensation below, using the
                // model's own scale.
                aimParent = model;
            }

            var hitBoxTransform = new GameObject("TailSweepHitBox").transform;
            hitBoxTransform.SetParent(aimParent, false);

            // compensate for the parent chain's accumulated scale to keep this a fixed world size:
            //   width 8 (across), height 4 (vertical), depth 7 (front/back).
            var scale = aimParent.lossyScale;
            const float depth = 7f;
            const float width = 8f;
            const float height = 4f;
            hitBoxTransform.localRotation = Quaternion.identity;
            // Dividing by the parent's lossyScale fixes the world size. With a lossyScale of (2,
            // 2, 2), z = 7 × 0.5 / 2 = 1.75, which is 3.5 world units. The box is centered half
            // its depth ahead, so it spans from the pivot to 7 units forward.
            hitBoxTransform.localPosition = new Vector3(0f, 0f, depth * 0.5f / scale.z);
            hitBoxTransform.localScale = new Vector3(width / scale.x, height / scale.y, depth / scale.z);

            // The group lives on the model, and attacks pick it by the groupName
            // "TailSweepHitBox".
            var hitBoxGroup = model.gameObject.AddComponent<HitBoxGroup>();
            hitBoxGroup.groupName = "TailSweepHitBox";
            hitBoxGroup.hitBoxes = new[] { hitBoxTransform.gameObject.AddComponent<HitBox>() };
        }

        private static void SetupRagdoll(Transform model)
        {
            var ragdollController = model.GetComponent<RagdollController>();
            if (!ragdollController || ragdollController.bones == null)
            {
                XenomorphMain.LogWarning("mdlXenomorph has no RagdollController; death will not ragdoll.");
                return;
            }

            var ragdollLayer = LayerIndex.ragdoll.intVal;
            var validBones = new List<Transform>();
            foreach (var bone in ragdollController.bones)
            {
                // Bones that lack a Rigidbody or a Collider are dropped from the controller's list
                // and keep their layer.
                if (!bone || !bone.GetComponent<Rigidbody>() || !bone.GetComponent<Collider>())
                {
                    continue;
                }

                bone.gameObject.layer = ragdollLayer;
                validBones.Add(bone);

                // wire an unconnected CharacterJoint to the nearest parent rigidbody so the ragdoll limbs stay attached.
                var joint = bone.GetComponent<CharacterJoint>();
                if (joint && !joint.connectedBody)
                {
                    // Walks up to the first ancestor with a Rigidbody. If there is none,
                    // connectedBody stays null, which Unity treats as a joint attached to the
                    // world.
                    for (var ancestor = bone.parent; ancestor; ancestor = ancestor.parent)
                    {
                        var ancestorBody = ancestor.GetComponent<Rigidbody>();
                        if (ancestorBody)
                        {
                            joint.connectedBody = ancestorBody;
                            break;
                        }
                    }
                }
            }

            // The controller now holds only the filtered bones; if none qualified, this is an
            // empty array.
            ragdollController.bones = validBones.ToArray();
        }

        private static void SetupSpringBones(Transform model)
        {
            var motion = model.gameObject.AddComponent<XenoSecondaryMotion>();

            var tailBones = new List<Transform>();
            // Looks for Tail01 through Tail24 in order; missing numbers are skipped, so the array
            // can be shorter than 24 with the gaps closed up. For example, index 3 becomes
            // "XenosBiped_Tail03_SHJnt".
            for (var index = 1; index <= 24; index++)
            {
                var boneName = $"{BonePrefix}Tail{index:00}_SHJnt";
                var bone = FindDeep(model, boneName);
                if (bone)
                {
                    tailBones.Add(bone);
                }
            }

            motion.tailBones = tailBones.ToArray();
            // These lookups return null when the bone is absent, and the null is assigned as is.
            motion.leftShoulder = FindDeep(model, $"{BonePrefix}l_Arm_ShoulderSHJnt");
            motion.rightShoulder = FindDeep(model, $"{BonePrefix}r_Arm_ShoulderSHJnt");
            motion.spinBone = FindDeep(model, $"{BonePrefix}ROOTSHJnt");

            // All four back tubes share the BackTube settings, and each one gets its own
            // DynamicBone component.
            AddSpring(model, "l_UpperBackTube_AuxSHJnt", BackTube);
            AddSpring(model, "r_UpperBackTube_AuxSHJnt", BackTube);
            AddSpring(model, "l_LowerBackTube_AuxSHJnt", BackTube);
            AddSpring(model, "r_LowerBackTube_AuxSHJnt", BackTube);
        }

        private static void AddSpring(Transform model, string boneName, SpringSettings settings)
        {
            var rootBone = FindDeep(model, BonePrefix + boneName);
            if (!rootBone)
            {
                XenomorphMain.LogWarning($"Spring bone root '{boneName}' not found on {model.name}");
                return;
            }

            var springBone = model.gameObject.AddComponent<DynamicBone>();
            springBone.m_Root = rootBone;
            springBone.m_UpdateRate = 60f;
            springBone.m_Damping = settings.damping;
            springBone.m_Elasticity = settings.elasticity;
            springBone.m_Stiffness = settings.stiffness;
            springBone.m_Inert = settings.inert;
            springBone.m_StiffnessDistrib = settings.stiffnessDistrib;
            springBone.m_ElasticityDistrib = settings.elasticityDistrib;
            // Zero gravity and force mean nothing but the bone's own movement drives the spring
            // chain.
            springBone.m_Gravity = Vector3.zero;
            springBone.m_Force = Vector3.zero;

            // children that are not rig bones are excluded from the dynamic chain.
            springBone.m_Exclusions = new List<Transform>();
            CollectNonBones(rootBone, springBone.m_Exclusions);
        }

        /// <summary>
        /// Descends only through children named with the bone prefix. The first child without the
        /// prefix on each branch is added, and its subtree is not searched.
        /// </summary>
        private static void CollectNonBones(Transform parent, List<Transform> into)
        {
            foreach (Transform child in parent)
            {
                if (child.name.StartsWith(BonePrefix))
                {
                    CollectNonBones(child, into);
                }
                else
                {
                    into.Add(child);
                }
            }
        }

        /// <summary>
        /// Depth-first search that checks a child before its descendants and finishes a child's
        /// whole subtree before its next sibling. The parent itself is never compared, and null
        /// comes back when nothing matches.
        /// </summary>
        private static Transform FindDeep(Transform parent, string name)
        {
            foreach (Transform child in parent)
            {
                if (child.name == name)
                {
                    return child;
                }

                var found = FindDeep(child, name);
                if (found)
                {
                    return found;
                }
            }

            return null;
        }

        public static void FreezeSpringBones(Transform model)
        {
            // A missing model makes this a no-op, so callers can pass a destroyed or null model.
            if (!model)
            {
                return;
            }

            // stop the secondary-motion tail first.
            var motion = model.GetComponent<XenoSecondaryMotion>();
            if (motion)
            {
                motion.enabled = false;
            }

            // immediately stop all dynamic-bones so they stop moving.
            foreach (var db in model.GetComponents<DynamicBone>())
            {
                // clear the particle list via reflection, treating it as an IList.
                if (particlesField?.GetValue(db) is System.Collections.IList list)
                {
                    list.Clear();
                }

                // Each component is disabled even when the reflected field was not found and its
                // particles could not be cleared.
                db.enabled = false;
            }
        }

        /// <summary>
        /// Per-chain tuning copied field by field onto each DynamicBone in AddSpring.
        /// </summary>
        private struct SpringSettings
        {
            public float damping;
            public float elasticity;
            public float stiffness;
            public float inert;
            public AnimationCurve stiffnessDistrib;
            public AnimationCurve elasticityDistrib;
        }

        /// <summary>
        /// The distribution curves are not set here, so AddSpring assigns null to both curve
        /// fields.
        /// </summary>
        private static readonly SpringSettings BackTube = new SpringSettings
        {
            damping = 0.12f,
            elasticity = 0.30f,
            stiffness = 0.75f,
            inert = 0f
        };

        // DynamicBone keeps its particles in the non-public m_Particles field.
        private static readonly System.Reflection.FieldInfo particlesField =
            typeof(DynamicBone).GetField("m_Particles", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
    }
}
