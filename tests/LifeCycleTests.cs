/*
 * Walks a Life Cycle run from its Chestburster start through feeding, evolving and each form's own
 * skills, and checks the rigged models. Progress is held as stacks of LifeCycle.ProgressBuff. Only
 * Feast kills (skill4) add a stack. Reaching the form's threshold swaps the special to
 * EvolveSkill, and using it replaces the player body with the next form while items carry over and
 * progress is reset. Most cases begin from Start or Form, and the intro case starts the run itself
 * to see the Commando ragdoll.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // The Life Cycle: the Chestburster start, evolving, and the forms' own skills.
    public class LifeCycleTests
    {
        [Fact]
        public void ChestbursterStartsWithItsIntroAndKit()
        {
            Boot();
            // StartRun is called directly after Boot, so the intro plays on this body and can be
            // checked.
            var burster = GameHost.StartRun("XenoLifeCycle");
            Assert.Equal("XenoLifeCycleChestbursterBody(Clone)", burster.name);
            // The intro burst: a Commando flung off as a ragdoll and a hop forward.
            Assert.Contains(Object.FindObjectsOfType<RagdollController>(), r => r.name.StartsWith("mdlCommando") && r.ragdolled);
            Assert.True(burster.characterMotor.velocity.y > 0f);
            // The loop runs 2.5 seconds after the intro hop before aiming and attacking.
            PlayerLoop.Run(2.5f);
            Aim(Vector3.forward);

            var beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(0f, 0f, 1.5f));
            Press("skill1");
            PlayerLoop.Run(0.5f);
            // The bite at 1.5 units deals 1.8x.
            Assert.Equal(1.8f * burster.damage, Lost(beetle), 2);

            float speed = burster.moveSpeed;
            Press("skill3");
            Assert.True(burster.HasBuff(LifeCycle.AdrenalineBuff));
            // Adrenaline multiplies move speed by 1.6 on the press itself, and four seconds later
            // the base speed must be back.
            Assert.Equal(speed * 1.6f, burster.moveSpeed, 2);
            PlayerLoop.Run(4f);
            Assert.Equal(speed, burster.moveSpeed, 2);

            var target = GameHost.SpawnMonster("BeetleBody", burster.footPosition + new Vector3(0f, 0f, 6.5f));
            // Health is set to half so the heal from the 6x Feast bite can be measured.
            burster.healthComponent.health = burster.healthComponent.fullHealth * 0.5f;
            Press("skill4");
            PlayerLoop.Run(0.5f);
            Assert.Equal(6f * burster.damage, Lost(target), 2);
            // Half, the 15% heal, and a little regeneration.
            Assert.InRange(burster.healthComponent.health, 0.65f * burster.healthComponent.fullHealth, 0.67f * burster.healthComponent.fullHealth);
        }

        [Fact]
        public void FeastKillsFillProgressThenEvolveGrowsTheNextFormKeepingItems()
        {
            var body = Start("XenoLifeCycle");
            // Two Hoof items are given so the evolved body can be checked for the same count.
            GameHost.player.inventory.GiveItem(ItemCatalog.FindItemIndex("Hoof"), 2);
            var threshold = LifeCycle.Threshold(LifeCycle.Form.Chestburster);

            // A kill by another skill doesn't count.
            GameHost.SpawnMonster("WispBody", body.footPosition + new Vector3(0f, 0f, 1.5f));
            Press("skill1");
            PlayerLoop.Run(2f);
            Assert.Equal(0, body.GetBuffCount(LifeCycle.ProgressBuff));

            // One Feast kill per pass, each Wisp placed 6.5 units ahead. The 6.5-second run covers
            // the special's cooldown before the next pass, and each kill must add exactly one
            // progress stack.
            for (int kill = 1; kill <= threshold; kill++)
            {
                GameHost.SpawnMonster("WispBody", body.footPosition + new Vector3(0f, 0f, 6.5f));
                Press("skill4");
                PlayerLoop.Run(6.5f);
                Assert.Equal(kill, body.GetBuffCount(LifeCycle.ProgressBuff));
            }
            // Once the count reaches the threshold, the special slot holds the shared EvolveSkill
            // instance.
            Assert.Same(LifeCycle.EvolveSkill, body.skillLocator.special.skillDef);

            Press("skill4");
            // The evolve state is entered on the press, and after 1.1 seconds the player body is a
            // Drone.
            Assert.Equal("LifeCycleEvolveState", State(body, "Body"));
            PlayerLoop.Run(1.1f);

            var drone = GameHost.playerBody;
            Assert.Equal("XenoLifeCycleDroneBody(Clone)", drone.name);
            // The old body is destroyed, so the Unity object compares false. The Drone keeps both
            // Hoof items and starts with zero progress.
            Assert.False(body);
            Assert.Equal(2, drone.inventory.GetItemCount(ItemCatalog.FindItemIndex("Hoof")));
            Assert.Equal(0, drone.GetBuffCount(LifeCycle.ProgressBuff));

            // The Drone's model is shed as a ragdoll when it grows on.
            var droneModel = drone.modelLocator.modelTransform;
            PlayerLoop.Run(2.5f);
            DebugEvolve();
            Assert.True(droneModel && !droneModel.parent && droneModel.GetComponent<RagdollController>().ragdolled);
        }

        [Fact]
        public void DebugHotkeyEvolvesOnlyWhenItsConfigIsOn()
        {
            Start("XenoLifeCycle");
            // Ctrl+Shift+R is held for half a second, and the form must still be the Chestburster.
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.R, true);
            PlayerLoop.Run(0.5f);
            Input.SetKey(KeyCode.R, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Input.SetKey(KeyCode.LeftControl, false);
            Assert.Equal(LifeCycle.Form.Chestburster, LifeCycle.FormOf(GameHost.playerBody));

            string said = null;
            System.Action<string> onMessage = m => said = m;
            Chat.onMessage += onMessage;
            // The chat handler is attached only around DebugEvolve, and the captured message must
            // name the form being evolved to.
            var drone = DebugEvolve();
            Chat.onMessage -= onMessage;
            Assert.Equal(LifeCycle.Form.Drone, LifeCycle.FormOf(drone));
            Assert.Equal("Life Cycle (debug): evolving to Drone.", said);
        }

        [Fact]
        public void WarriorClawComboSwipesTwiceThenSlams()
        {
            var warrior = Form(LifeCycle.Form.Warrior);
            var beetle = GameHost.SpawnMonster("BeetleBody", warrior.footPosition + new Vector3(0f, 0f, 2f));
            Aim(Vector3.forward);

            // Each press a single frame: a held button chains the steps.
            Press("skill1", 0.01f);
            PlayerLoop.Run(0.6f);
            Assert.Equal(1.6f * warrior.damage, Lost(beetle), 2);
            Press("skill1", 0.01f);
            PlayerLoop.Run(0.6f);
            Assert.Equal(3.2f * warrior.damage, Lost(beetle), 2);
            Press("skill1", 0.01f);
            PlayerLoop.Run(0.8f);
            Assert.Equal(6.4f * warrior.damage, Lost(beetle), 2);
        }

        [Fact]
        public void RoarWeakensEnemiesInRangeAndHealsPerEnemy()
        {
            var praetorian = Form(LifeCycle.Form.Praetorian);
            // Beetles are placed 5 units ahead and 10 to the side inside the roar's reach, and one
            // 25 units ahead outside it.
            var near = GameHost.SpawnMonster("BeetleBody", praetorian.footPosition + new Vector3(0f, 0f, 5f));
            var side = GameHost.SpawnMonster("BeetleBody", praetorian.footPosition + new Vector3(10f, 0f, 0f));
            var far = GameHost.SpawnMonster("BeetleBody", praetorian.footPosition + new Vector3(0f, 0f, 25f));
            praetorian.healthComponent.health = 100f;

            Press("skill3");
            PlayerLoop.Run(0.5f);

            Assert.True(near.HasBuff(RoR2Content.Buffs.Weak) && side.HasBuff(RoR2Content.Buffs.Weak));
            Assert.False(far.HasBuff(RoR2Content.Buffs.Weak));
            // 3% for each of the two, and a little regeneration.
            Assert.InRange(praetorian.healthComponent.health, 100f + 0.06f * praetorian.healthComponent.fullHealth, 102f + 0.06f * praetorian.healthComponent.fullHealth);
            PlayerLoop.Run(6f);
            // Six seconds later Weak has worn off the near Beetle.
            Assert.False(near.HasBuff(RoR2Content.Buffs.Weak));
        }

        [Fact]
        public void RigModelsCarryTheirPartsAndMoveWithTheBody()
        {
            var burster = Start("XenoLifeCycle");
            var model = burster.modelLocator.modelTransform;
            Assert.Equal("mdlXenoChestburster", model.name);
            var hurtBox = model.GetComponent<HurtBoxGroup>().hurtBoxes.Single();
            // Capsule direction 2 is the z axis, so the Chestburster's single hurt box lies along
            // its length.
            Assert.Equal(2, hurtBox.GetComponent<CapsuleCollider>().direction);
            var bite = model.GetComponent<ChildLocator>().FindChild(LifeCycle.BiteHitbox);
            // The bite hitbox sits two levels below b_Head.
            Assert.Equal("b_Head", bite.parent.parent.name);
            Assert.True(model.GetComponent<ChildLocator>().FindChild("TailEnd"));

            // The tail sways a few degrees at rest and flaps wide while running.
            var tail = model.GetComponent<BursterMotion>().back.Last();
            // Steps 60 frames and keeps the largest angle of the last back bone away from
            // identity. It must read 0.5 to 5 degrees at rest and 10 to 30 degrees with forward
            // input held.
            float Sway()
            {
                float widest = 0f;
                for (int i = 0; i < 60; i++)
                {
                    PlayerLoop.Step();
                    widest = Mathf.Max(widest, Quaternion.Angle(Quaternion.identity, tail.localRotation));
                }
                return widest;
            }
            Assert.InRange(Sway(), 0.5f, 5f);
            GameHost.playerInput.SetAxis(1, 1f);
            Assert.InRange(Sway(), 10f, 30f);
            GameHost.playerInput.SetAxis(1, 0f);

            var hugger = LifeCycle.Bodies[(int)LifeCycle.Form.Facehugger].GetComponent<ModelLocator>().modelTransform;
            // The Facehugger's main hurt box capsule runs along x, direction 0, and its motion
            // component drives eight legs.
            Assert.Equal(0, hugger.GetComponent<HurtBoxGroup>().mainHurtBox.GetComponent<CapsuleCollider>().direction);
            Assert.Equal(8, hugger.GetComponent<FacehuggerMotion>().legs.Length);

            foreach (var form in new[] { LifeCycle.Form.Drone, LifeCycle.Form.Praetorian, LifeCycle.Form.Queen })
            {
                var skin = LifeCycle.Bodies[(int)form].GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>().skins.Single();
                // Each of these forms has one skin with a single mesh replacement named after the
                // form, for example "meshXenoDrone".
                Assert.Equal("meshXeno" + form, skin.meshReplacements.Single().mesh.name);
            }
        }
    }
}
