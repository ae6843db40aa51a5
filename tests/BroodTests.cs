/*
 * Each test sets up a player form through TestHost, presses skill4 and advances the simulated
 * clock with PlayerLoop.Run. It then counts the living brood through Brood and checks team,
 * placement, copied items, the Queen's BroodBuff stacks and how long the summons last or what they
 * turn into.
 */
using System.Linq;
using RoR2;
using UnityEngine;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // The Queen's brood, and the Gup host's dividing brood.
    public class BroodTests
    {
        /// <summary>
        /// Picks live CharacterBodies named XenoLifeCycle plus the form name, leaving out the
        /// player's own body and the dead.
        /// </summary>
        private static CharacterBody[] Brood(string form) =>
            Object.FindObjectsOfType<CharacterBody>().Where(b => b.name.StartsWith("XenoLifeCycle" + form) && b != GameHost.playerBody && b.healthComponent.alive).ToArray();

        [Fact]
        public void BroodSummonsUpToTwoWarriorsWithTheQueensItemsForTwentySeconds()
        {
            var queen = Form(LifeCycle.Form.Queen);
            GameHost.player.inventory.GiveItem(ItemCatalog.FindItemIndex("Hoof"), 3);

            Press("skill4");
            PlayerLoop.Run(1f);
            var first = Brood("Warrior").Single();
            Assert.Equal(TeamIndex.Player, first.teamComponent.teamIndex);
            Assert.True(first.footPosition.z > queen.footPosition.z + 2f);
            Assert.Equal(3, first.inventory.GetItemCount(ItemCatalog.FindItemIndex("Hoof")));

            // Past the cooldown a second joins; a third is refused while two live.
            queen.skillLocator.special.Reset();
            Press("skill4");
            PlayerLoop.Run(1f);
            queen.skillLocator.special.Reset();
            Press("skill4");
            PlayerLoop.Run(1f);
            Assert.Equal(2, Brood("Warrior").Length);
            Assert.Equal(2, queen.GetBuffCount(LifeCycle.BroodBuff));

            // About three seconds have passed since the first summon and two since the second.
            // Adding 17.5 puts them near 20.5 and 19.5 seconds, so only the first has outlived its
            // twenty seconds and one BroodBuff stack is left.
            PlayerLoop.Run(17.5f);
            Assert.Single(Brood("Warrior"));
            Assert.Equal(1, queen.GetBuffCount(LifeCycle.BroodBuff));
        }

        [Fact]
        public void GupBroodSplitsIntoWarriorsThenDrones()
        {
            var queen = Hosted("GupBody");
            for (int i = 0; i < 4; i++) queen = DebugEvolve();
            PlayerLoop.Run(2.5f);

            Press("skill4");
            PlayerLoop.Run(1f);
            Brood("Praetorian").Single().healthComponent.Suicide();
            PlayerLoop.Run(1f);
            var warriors = Brood("Warrior");
            Assert.Equal(2, warriors.Length);

            // Each death doubles the brood: one Praetorian gives two Warriors, and two Warriors
            // give four Drones.
            foreach (var warrior in warriors) warrior.healthComponent.Suicide();
            PlayerLoop.Run(1f);
            Assert.Equal(4, Brood("Drone").Length);
        }
    }
}
