namespace Xenomorph
{
    // Plain tuning values read by the Life Cycle and its latch minigame.
    internal static class XenoTuning
    {
        /// <summary>
        /// Headbite or Feast kills needed to evolve out of each form, indexed by LifeCycle.Form:
        /// Chestburster, Drone, Warrior, Praetorian. The Queen and the Facehugger have no entry.
        /// </summary>
        public static readonly int[] EvolveKills = { 3, 5, 7, 10 };

        /// <summary>Cooldowns of the Wisp host's cannons for the Warrior, Praetorian and Queen.</summary>
        public static readonly float[] HostWispCannonCooldowns = { 5f, 4.5f, 4f };

        /// <summary>Cooldowns of the Hermit Crab host's artillery, indexed by form; the Queen's is the bombardment.</summary>
        public static readonly float[] HostArtilleryCooldowns = { 6f, 5.5f, 5f, 4.5f, 12f };

        /// <summary>Arrows to enter in each round of the latch minigame.</summary>
        public static readonly int[] LatchRoundInputs = { 3, 4, 5 };
    }
}
