/*
 * Checks acid blood in play and the Xenomorph model as the content built it. The acid cases use a
 * started run, set or clear Bleeding, and count live projectiles by name prefix. They then check
 * that the acid reaches and hurts a Beetle out of claw reach. The model cases only Boot and read
 * the survivor's body prefab through XenoModel. They check its ragdoll bones, spring components,
 * the sweep hit box, skins, the boot log line for the Extinction mesh and the item display rules.
 */
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // Acid blood, and the Xenomorph's model, skins and item displays as the content built them.
    public class ModelTests
    {
        /// <summary>
        /// Reads the model on the survivor's body prefab, not on a spawned body.
        /// </summary>
        private static Transform XenoModel => SurvivorCatalog.FindSurvivorDef("Xenomorph").bodyPrefab.GetComponent<ModelLocator>().modelTransform;

        [Fact]
        public void LeakingAcidSpillsAtTheFeetAndFlingsWithClawsAndTheAcidBurns()
        {
            var xeno = Start("Xenomorph");
            xeno.SetBuffCount(RoR2Content.Buffs.Bleeding, 1);
            PlayerLoop.Run(1.1f);
            // 1.1 seconds of Bleeding spills three pools.
            Assert.Equal(3, ProjectileController.Live.Count(p => p.name.StartsWith("XenoAcidPool")));

            xeno.SetBuffCount(RoR2Content.Buffs.Bleeding, 0);
            PlayerLoop.Run(1f);
            // After Bleeding is cleared for a second, there are still three acid projectiles in
            // total, so nothing more has been spilled.
            Assert.Equal(3, ProjectileController.Live.Count(p => p.name.StartsWith("XenoAcid")));

            var beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(0f, 0f, 4f));
            xeno.SetBuffCount(RoR2Content.Buffs.Bleeding, 1);
            // Bleeding is set only for the 0.4-second press and cleared right after, so acid is
            // flung only during the swipes.
            Press("skill1", 0.4f);
            xeno.SetBuffCount(RoR2Content.Buffs.Bleeding, 0);
            // Out of the claws' reach: three drops flung ahead with each swipe reach it.
            Assert.Equal(6, ProjectileController.Live.Count(p => p.name.StartsWith("XenoAcid") && p.transform.position.z > 1f));
            PlayerLoop.Run(0.2f);
            Assert.True(beetle.HasBuff(XenomorphContent.AcidBleedBuff));
            float health = beetle.healthComponent.health;
            PlayerLoop.Run(1f);
            // The Beetle gets the acid bleed buff within 0.2 seconds, and its health must drop
            // over the next second.
            Assert.True(beetle.healthComponent.health < health);
        }

        [Fact]
        public void ModelSetupKeepsWholeRagdollBonesAddsSpringsAndTheSweepBox()
        {
            TestHost.Boot();
            var model = XenoModel;

            var bones = model.GetComponent<RagdollController>().bones;
            Assert.Equal(7, bones.Length);
            // All seven ragdoll bones are on the ragdoll layer, and none is a Tail01 bone.
            Assert.All(bones, b => Assert.Equal(LayerIndex.ragdoll.intVal, b.gameObject.layer));
            Assert.DoesNotContain(bones, b => b.name.Contains("Tail01"));
            var knee = bones.First(b => b.name.Contains("l_Leg_Knee"));
            // The knee's joint is tied directly to the ROOT rigidbody.
            Assert.Equal(bones.First(b => b.name.Contains("ROOT")).GetComponent<Rigidbody>(), knee.GetComponent<CharacterJoint>().connectedBody);

            // The model carries four DynamicBone components, and XenoSecondaryMotion drives 24
            // tail bones.
            Assert.Equal(4, model.GetComponents<DynamicBone>().Length);
            Assert.Equal(24, model.GetComponent<XenoSecondaryMotion>().tailBones.Length);

            var aim = model.GetComponent<ChildLocator>().FindChild("HitboxAim");
            var sweep = model.GetComponents<HitBoxGroup>().Single(g => g.groupName == "TailSweepHitBox").hitBoxes[0].transform;
            // The sweep box is 8 by 4 by 7 in world scale, centred 3.5 units along HitboxAim's
            // forward.
            Assert.Equal(new Vector3(8f, 4f, 7f), sweep.lossyScale);
            Assert.Equal(aim.position + aim.forward * 3.5f, sweep.position);

            var hurtBox = model.GetComponentInChildren<HurtBox>();
            Assert.Equal(Vector3.zero, hurtBox.GetComponent<CapsuleCollider>().center);
            // The capsule is centred on its own transform, and that transform is raised 1.2 units.
            Assert.Equal(new Vector3(0f, 1.2f, 0f), hurtBox.transform.localPosition);
        }

        [Fact]
        public void TailFollowsTurningAndTheCorpseRagdolls()
        {
            var xeno = Start("Xenomorph");
            var motion = xeno.modelLocator.modelTransform.GetComponent<XenoSecondaryMotion>();
            var tip = motion.tailBones.Last();
            var rest = tip.localRotation;

            // Axis 0 is held for 0.2 seconds of turning, and the tail tip must rotate more than
            // one degree from rest.
            GameHost.playerInput.SetAxis(0, 1f);
            PlayerLoop.Run(0.2f);
            GameHost.playerInput.SetAxis(0, 0f);
            Assert.True(Quaternion.Angle(rest, tip.localRotation) > 1f);

            var model = xeno.modelLocator.modelTransform;
            // A single step after the kill, the body is gone but the model remains, unparented and
            // ragdolled.
            xeno.healthComponent.Suicide();
            PlayerLoop.Step();
            Assert.False(xeno);
            Assert.True(model);
            Assert.Null(model.parent);
            Assert.True(model.GetComponent<RagdollController>().ragdolled);
        }

        [Fact]
        public void ExtinctionSkinIsBuiltFromItsMeshDataAndTheDisplayPreviewsTheSkins()
        {
            TestHost.Boot();
            var skins = XenoModel.GetComponent<ModelSkinController>().skins;
            var renderer = XenoModel.GetComponent<CharacterModel>().baseRendererInfos[0].renderer;

            Assert.Same(XenomorphSkins.Extinction, skins.Last());
            // The boot log must report 17 triangles, at least two matched bones and a fit error of
            // 0.00. With three corners each, the 17 triangles make the 51 vertices checked next.
            Assert.Matches(@"Extinction mesh: 17 tris, ([2-9]|\d\d+) bones matched, fit error 0\.00", TestHost.BootLog);
            Assert.Equal(51, XenomorphSkins.Extinction.meshReplacements[0].mesh.vertexCount);
            Assert.Equal("texExtinctionDiffuse", XenomorphSkins.Extinction.rendererInfos[0].defaultMaterial.GetTexture("_MainTex").name);
            var baseMesh = ((SkinnedMeshRenderer)renderer).sharedMesh;
            // Every skin except Extinction keeps the base shared mesh for that renderer.
            Assert.All(skins.Take(skins.Length - 1), s => Assert.Same(baseMesh, s.meshReplacements.Single(r => r.renderer == renderer).mesh));

            var display = SurvivorCatalog.FindSurvivorDef("Xenomorph").displayPrefab;
            // The display prefab uses the same skins array instance as the body model.
            Assert.Same(skins, display.GetComponentInChildren<ModelSkinController>().skins);
        }

        [Fact]
        public void ItemDisplaysBorrowCommandoAndMercThenTakeTheHandSetPlacements()
        {
            TestHost.Boot();
            var groups = XenoModel.GetComponent<CharacterModel>().itemDisplayRuleSet.keyAssetRuleGroups;
            // Rules finds the one group whose key asset has the item's name, and Rule takes its
            // first rule.
            ItemDisplayRule[] Rules(string item) => groups.Single(g => g.keyAsset.name == item).displayRuleGroup.rules;
            ItemDisplayRule Rule(string item) => Rules(item)[0];

            // Commando's ring on the Head, scaled by 10.
            Assert.Equal(new Vector3(2f, 2f, 2f), Rule("IceRing").localScale);
            Assert.Equal(new Vector3(1f, 2f, 0f), Rule("IceRing").localPos);
            // Commando's other ring sits on an excluded bone, so Merc's unscaled one is taken.
            Assert.Equal(new Vector3(0.2f, 0.2f, 0.2f), Rule("FireRing").localScale);
            Assert.Equal("Head", Rule("FireRing").childName);
            // Merc's Infusion names a bone the Xeno lacks, and is taken anyway.
            Assert.Equal("Pelvis", Rule("Infusion").childName);
            // Armor Plate is expected on CalfR at a scale of 15.
            Assert.Equal("CalfR", Rule("ArmorPlate").childName);
            Assert.Equal(new Vector3(15f, 15f, 15f), Rule("ArmorPlate").localScale);
            // Each placement lands on its own item, and a key's later placements on its later rules.
            Assert.Equal(new[] { "FootL", "FootR" }, Rules("FallBoots").Select(r => r.childName));
            Assert.Equal("Head", Rule("CritGlassesVoid").childName);
            Assert.Equal(new Vector3(-9.04696f, 1.47087f, -2.31612f), Rules("Tooth")[1].localPos);
            Assert.Equal(new Vector3(-8.355f, 0.0293f, 3.75803f), Rules("Tooth")[2].localPos);
        }
    }
}
