/*
 * Checks the host-given skills of grown forms by the damage they deal and how far they reach. Each
 * case grows a hosted form, places Beetles at set offsets from its feet, presses one skill slot
 * and runs the loop. It then compares what each Beetle lost with a multiple of the form's damage.
 * A near Beetle fixes the expected amount, and a far or side Beetle must lose nothing. A skill
 * that reaches too wide therefore fails as surely as one that hits too weakly.
 */
using RoR2;
using UnityEngine;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // The host skill states hurt what their texts say, and nothing beyond.
    public class HostSkillTests
    {
        /// <summary>
        /// Hosts the named body, then calls DebugEvolve as many times as the form's underlying enum
        /// value, keeping the last body returned. It runs 2.5 seconds and aims forward, so every
        /// case fires along +z.
        /// </summary>
        private static CharacterBody HostedForm(string host, LifeCycle.Form form)
        {
            var body = Hosted(host);
            for (int i = 0; i < (int)form; i++) body = DebugEvolve();
            PlayerLoop.Run(2.5f);
            Aim(Vector3.forward);
            return body;
        }

        /// <summary>
        /// Offsets are from the body's feet: ahead along z and side along x, with no height change.
        /// </summary>
        private static CharacterBody Beetle(CharacterBody from, float ahead, float side = 0f) =>
            GameHost.SpawnMonster("BeetleBody", from.footPosition + new Vector3(side, 0f, ahead));

        [Fact]
        public void NovasSlamBlinkAndProjectilesReachWhatTheirTextsSay()
        {
            var drone = HostedForm("JellyfishBody", LifeCycle.Form.Drone);
            var near = Beetle(drone, 10f);
            var far = Beetle(drone, 20f);
            Press("skill3");
            PlayerLoop.Run(1.5f);
            Assert.Equal(5f * drone.damage, Lost(near), 2);
            Assert.Equal(0f, Lost(far));

            var queen = HostedForm("JellyfishBody", LifeCycle.Form.Queen);
            near = Beetle(queen, 25f);
            far = Beetle(queen, 35f);
            Press("skill3");
            PlayerLoop.Run(1.5f);
            // At 1.5 seconds the Queen's skill has not hit yet. Only one second later does the
            // Beetle 25 units out lose 14x damage, while the one at 35 units loses nothing.
            Assert.Equal(0f, Lost(near));
            PlayerLoop.Run(1f);
            Assert.Equal(14f * queen.damage, Lost(near), 1);
            Assert.Equal(0f, Lost(far));

            var warrior = HostedForm("BeetleBody", LifeCycle.Form.Warrior);
            near = Beetle(warrior, 4f);
            far = Beetle(warrior, 15f);
            Press("skill2");
            PlayerLoop.Run(1.5f);
            Assert.Equal(4.5f * warrior.damage, Lost(near), 2);
            Assert.Equal(0f, Lost(far));

            // The Child-hosted Drone's skill3 is judged by movement alone: within one second its
            // feet must advance between 15 and 20 units along z.
            drone = HostedForm("ChildBody", LifeCycle.Form.Drone);
            var from = drone.footPosition;
            Press("skill3");
            PlayerLoop.Run(1f);
            Assert.InRange(drone.footPosition.z - from.z, 15f, 20f);

            drone = HostedForm("LemurianBody", LifeCycle.Form.Drone);
            near = Beetle(drone, 10f);
            // Same distance ahead but 6 units to the side, so the Lemurian Drone's secondary must
            // stay narrow enough to miss it.
            var aside = Beetle(drone, 10f, 6f);
            Press("skill2");
            PlayerLoop.Run(1.5f);
            Assert.Equal(2.6f * drone.damage, Lost(near), 2);
            Assert.Equal(0f, Lost(aside));

            drone = HostedForm("WispBody", LifeCycle.Form.Drone);
            near = Beetle(drone, 8f);
            Press("skill2");
            PlayerLoop.Run(1.5f);
            // The expected value is 5 x 0.9 = 4.5 times damage, checked to one decimal place.
            Assert.Equal(5f * 0.9f * drone.damage, Lost(near), 1);
        }
    }
}
