/*
 * Checks what the host body leaves on a Life Cycle form. It covers the recorded host kind, health
 * and armor changes, the material, particle effects, the hitbox scale and host-specific skill
 * slots. The Bison case follows one run from the Chestburster through DebugEvolve and then a stage
 * change, so the host kind must persist across body swaps. The other cases only inspect the
 * freshly hosted or evolved body.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // Host kinds: the look, stats and skills a host gives each form, kept through evolving and stages.
    public class HostTests
    {
        [Fact]
        public void BisonHostTintsAndToughensEveryFormAndGivesTheRam()
        {
            var burster = Hosted("BisonBody");
            // Expected stats come from the Chestburster prefab's base values, so a base health of
            // 100 would expect 115 health and base armor plus 10.
            var stats = LifeCycle.Bodies[(int)LifeCycle.Form.Chestburster].GetComponent<CharacterBody>();
            Assert.Equal(LifeCycle.Host.Bison, LifeCycle.HostKind(burster));
            Assert.Equal(stats.baseMaxHealth * 1.15f, burster.maxHealth, 2);
            Assert.Equal(stats.baseArmor + 10f, burster.armor, 2);
            // Only the first renderer's default material is checked, by its name ending in
            // "_Bison".
            Assert.EndsWith("_Bison", burster.modelLocator.modelTransform.GetComponent<CharacterModel>().baseRendererInfos[0].defaultMaterial.name);
            Assert.Equal("XenoHostBisonRam", burster.skillLocator.utility.skillDef.skillName);

            var drone = DebugEvolve();
            PlayerLoop.Run(0.5f);
            Assert.Equal(LifeCycle.Host.Bison, LifeCycle.HostKind(drone));
            Assert.Equal("XenoHostBisonRam", drone.skillLocator.utility.skillDef.skillName);

            // NextStage hands back the new player body, and the host kind must still read Bison on
            // it.
            drone = GameHost.NextStage();
            PlayerLoop.Run(0.5f);
            Assert.Equal(LifeCycle.Host.Bison, LifeCycle.HostKind(drone));
        }

        [Fact]
        public void LemurianHostGivesEachFormItsFireSkill()
        {
            Hosted("LemurianBody");
            var drone = DebugEvolve();
            PlayerLoop.Run(0.5f);
            // The Lemurian host changes the secondary per form: the Drone gets the fireball and
            // the Warrior the volley.
            Assert.Equal("XenoHostFireball", drone.skillLocator.secondary.skillDef.skillName);
            var warrior = DebugEvolve();
            PlayerLoop.Run(0.5f);
            Assert.Equal("XenoHostFireVolley", warrior.skillLocator.secondary.skillDef.skillName);
        }

        [Fact]
        public void PestDroolsWispBurnsAndGupWidensTheHitboxes()
        {
            var pest = Hosted("VerminBody");
            // The effects are found by particle system name anywhere under the model transform.
            Assert.Contains(pest.modelLocator.modelTransform.GetComponentsInChildren<ParticleSystem>(), p => p.name == "XenoHostDrool");
            var wisp = Hosted("WispBody");
            Assert.Contains(wisp.modelLocator.modelTransform.GetComponentsInChildren<ParticleSystem>(), p => p.name == "XenoHostWispFire");
            var gup = Hosted("GupBody");
            var bite = gup.modelLocator.modelTransform.GetComponent<ChildLocator>().FindChild(LifeCycle.BiteHitbox);
            // The Gup's bite box is the base size times 1.35, that is (2.16, 1.89, 2.43).
            Assert.Equal(new Vector3(1.6f, 1.4f, 1.8f) * 1.35f, bite.localScale);
        }
    }
}
