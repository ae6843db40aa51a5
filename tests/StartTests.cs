/*
 * xUnit tests that boot the plugin through TestHost, then check what its load registered and how a
 * spawned Xenomorph body moves from its spawn state to its main state; each test boots first.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using XenomorphSkills.XenomorphStates;
using Xunit;

namespace Xenomorph.Tests
{
    public class StartTests
    {
        [Fact]
        public void PluginLoadsBothSurvivorsAndTheirContent()
        {
            TestHost.Boot();

            Assert.DoesNotContain("[Error", TestHost.BootLog);
            Assert.Contains("Life Cycle: all host assets loaded.", TestHost.BootLog);
            Assert.Contains("Extinction mesh:", TestHost.BootLog);
            Assert.True(SurvivorCatalog.FindSurvivorDef("Xenomorph"));
            Assert.True(SurvivorCatalog.FindSurvivorDef("XenoLifeCycle"));
            // Only survivors with a non-null cachedName are compared, and they must be exactly
            // these two, in this order.
            Assert.Equal(new[] { "Xenomorph", "XenoLifeCycle" }, SurvivorCatalog.orderedSurvivorDefs.Select(s => s.cachedName).Where(n => n != null).ToArray());
            // Every LifeCycle body must resolve to a registered BodyCatalog index.
            Assert.All(LifeCycle.Bodies, b => Assert.NotEqual(BodyIndex.None, BodyCatalog.FindBodyIndex(b.name)));
            Assert.True(XenomorphContent.AmbushBuff.buffIndex >= 0);
            Assert.NotEqual(DotController.DotIndex.None, XenomorphDamageTypes.AcidBloodDotIndex);
            // The debug evolve hotkey setting must be off after boot.
            Assert.False(XenomorphMain.DebugEvolveHotkey.Value);
        }

        [Fact]
        public void BodySpawnsInvincibleThenTakesItsMainState()
        {
            TestHost.Boot();
            var body = GameHost.StartRun("Xenomorph");
            var machine = EntityStateMachine.FindByCustomName(body.gameObject, "Body");

            Assert.IsType<SpawnState>(machine.state);
            Assert.True(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));

            // Advances the player loop 2.5 seconds, after which spawn must have ended and its
            // invincibility been removed.
            PlayerLoop.Run(2.5f);

            Assert.IsType<XenoBaseState>(machine.state);
            Assert.False(body.HasBuff(RoR2Content.Buffs.HiddenInvincibility));
        }
    }
}
