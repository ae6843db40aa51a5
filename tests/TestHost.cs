using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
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
            // No critical hits, so every hit deals exactly what its skill says.
            foreach (var body in LifeCycle.Bodies.Append(BodyCatalog.FindBodyPrefab("XenomorphBody"))) body.GetComponent<CharacterBody>().baseCrit = 0f;
        }

        // A run as the survivor, past its spawn, aiming ahead.
        public static CharacterBody Start(string survivor, params (string slot, int variant)[] loadout)
        {
            Boot();
            var choices = new System.Collections.Generic.Dictionary<string, int>();
            foreach (var (slot, variant) in loadout) choices[slot] = variant;
            var body = GameHost.StartRun(survivor, choices);
            Aim(Vector3.forward);
            PlayerLoop.Run(2.5f);
            return body;
        }

        public static void Aim(Vector3 direction) => GameHost.playerController.aimDirection = direction.normalized;

        // Holds a button for the time, then lets go.
        public static void Press(string button, float hold = 0.05f)
        {
            GameHost.playerInput.SetButton(button, true);
            PlayerLoop.Run(hold);
            GameHost.playerInput.SetButton(button, false);
        }

        // Ctrl+Shift+R once, with the debug hotkey on.
        public static CharacterBody DebugEvolve()
        {
            XenomorphMain.DebugEvolveHotkey.Value = true;
            Input.SetKey(KeyCode.LeftControl, true);
            Input.SetKey(KeyCode.LeftShift, true);
            Input.SetKey(KeyCode.R, true);
            PlayerLoop.Step();
            Input.SetKey(KeyCode.R, false);
            Input.SetKey(KeyCode.LeftShift, false);
            Input.SetKey(KeyCode.LeftControl, false);
            PlayerLoop.Step();
            XenomorphMain.DebugEvolveHotkey.Value = false;
            return GameHost.playerBody;
        }

        // A Life Cycle run evolved to the form, past its spawn.
        public static CharacterBody Form(LifeCycle.Form form)
        {
            var body = Start("XenoLifeCycle");
            for (int i = 0; i < (int)form; i++) body = DebugEvolve();
            PlayerLoop.Run(2.5f);
            return body;
        }

        // A Chestburster hosted by the body: the Facehugger latches on, and the stage ending
        // finishes the burst.
        public static CharacterBody Hosted(string hostBody)
        {
            Start("XenoLifeCycle", ("LifeCycleStart", 1));
            GameHost.SpawnMonster(hostBody, new Vector3(0f, 0f, 4f));
            Press("skill4", 0.1f);
            PlayerLoop.Run(1f);
            GameHost.NextStage();
            PlayerLoop.Run(2.5f);
            return GameHost.playerBody;
        }

        public static string State(CharacterBody body, string machine) => EntityStateMachine.FindByCustomName(body.gameObject, machine).state.GetType().Name;

        public static float Lost(CharacterBody body) => body.healthComponent.fullHealth - body.healthComponent.health;
    }
}
