using System;
using System.IO;
using RoR2;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Xenomorph.Tests
{
    // Boots the game with the plug-in once for the whole test run, as the example does, keeping what
    // the boot logged.
    internal static class TestHost
    {
        public static string BootLog { get; private set; }

        public static void Boot()
        {
            if (BootLog != null) return;
            var log = new StringWriter();
            var console = Console.Out;
            Console.SetOut(log);
            try { GameHost.Boot(typeof(XenomorphMain).Assembly.Location); }
            finally { Console.SetOut(console); }
            BootLog = log.ToString();
        }

        public static CharacterBody Start(string survivor, params (string slot, int variant)[] loadout)
        {
            Boot();
            var choices = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var (slot, variant) in loadout) choices[slot] = variant;
            return GameHost.StartRun(survivor, choices);
        }
    }
}
