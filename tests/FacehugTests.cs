/*
 * Each test starts a Facehugger through Latch, which spawns the victim four units ahead and
 * presses skill4. It drives the latch minigame by reading the drawn arrows from GUI.Drawn and
 * pushing the matching stick directions. It then checks the form, the host and the victim that
 * come out.
 */
using System.Linq;
using System.Text.RegularExpressions;
using RoR2;
using UnityEngine;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // The Facehugger start, the latch and its minigame, and the burst.
    public class FacehugTests
    {
        /// <summary>
        /// Indexed by rotation over 90: an arrow rotated 0 means up, 90 right, 180 down (180 / 90 =
        /// 2, giving (0, -1)) and 270 left.
        /// </summary>
        private static readonly Vector2[] Stick = { new Vector2(0f, 1f), new Vector2(1f, 0f), new Vector2(0f, -1f), new Vector2(-1f, 0f) };

        // The arrows the minigame drew last frame, as stick directions (each a quarter turn clockwise).
        private static Vector2[] Arrows() => GUI.Drawn.Select(d => Regex.Match(d, @"texture 64x64 .* rotated (\d+)"))
            .Where(m => m.Success).Select(m => Stick[int.Parse(m.Groups[1].Value) / 90]).ToArray();

        private static void Push(Vector2 direction)
        {
            GameHost.playerInput.SetAxis(0, direction.x);
            GameHost.playerInput.SetAxis(1, direction.y);
            // Holding for 0.1 seconds and then centring the stick for 0.1 seconds makes each push
            // a separate input.
            PlayerLoop.Run(0.1f);
            GameHost.playerInput.SetAxis(0, 0f);
            GameHost.playerInput.SetAxis(1, 0f);
            PlayerLoop.Run(0.1f);
        }

        private static CharacterBody Latch(string victimName, out CharacterBody victim)
        {
            Start("XenoLifeCycle", ("LifeCycleStart", 1));
            victim = GameHost.SpawnMonster(victimName, new Vector3(0f, 0f, 4f));
            Press("skill4", 0.1f);
            PlayerLoop.Run(1f);
            return GameHost.playerBody;
        }

        [Fact]
        public void LatchMinigameRoundsEndInABurstHostedByTheVictim()
        {
            var hugger = Latch("LemurianBody", out var lemurian);
            Assert.Equal(LifeCycle.Form.Facehugger, LifeCycle.FormOf(hugger));
            Assert.Equal("FacehugLatchState", State(hugger, "Body"));
            Assert.True(hugger.healthComponent.godMode && lemurian.healthComponent.godMode);

            // A wrong direction first: the arrows flash red and the round starts over.
            var first = Arrows();
            // Any direction other than the first arrow counts as wrong.
            Push(Stick.First(d => d != first[0]));
            Assert.Contains(GUI.Drawn, d => d.Contains("RGBA(1.00, 0.25, 0.20"));
            PlayerLoop.Run(0.7f);
            Assert.Contains(GUI.Drawn, d => d.Contains("HOLD ON  1/3"));

            // Each round must show as many arrows as its entry in LatchRoundInputs, and pushing
            // all of them in order clears it.
            for (int round = 0; round < XenoTuning.LatchRoundInputs.Length; round++)
            {
                var arrows = Arrows();
                Assert.Equal(XenoTuning.LatchRoundInputs[round], arrows.Length);
                foreach (var direction in arrows) Push(direction);
            }
            PlayerLoop.Run(2f);

            var burster = GameHost.playerBody;
            Assert.Equal(LifeCycle.Form.Chestburster, LifeCycle.FormOf(burster));
            // A destroyed Unity Object tests false, so this checks that the Lemurian body is gone.
            Assert.False(lemurian);
            Assert.Equal(LifeCycle.Host.Lemurian, LifeCycle.HostKind(burster));
        }

        [Fact]
        public void NewtMakesAQueenBossesCantBeLatchedAndAStageFinishesTheBurst()
        {
            Latch("ShopkeeperBody", out _);
            Assert.Equal(LifeCycle.Form.Queen, LifeCycle.FormOf(GameHost.playerBody));

            // The TitanBody latch must be refused: the hugger stays in XenoBaseState and the Titan
            // lives.
            var hugger = Latch("TitanBody", out var titan);
            Assert.Equal("XenoBaseState", State(hugger, "Body"));
            Assert.True(titan.healthComponent.alive);

            Latch("LemurianBody", out _);
            // Moving to the next stage mid-latch must still finish the burst, hosted by the
            // Lemurian.
            GameHost.NextStage();
            PlayerLoop.Run(0.5f);
            Assert.Equal(LifeCycle.Form.Chestburster, LifeCycle.FormOf(GameHost.playerBody));
            Assert.Equal(LifeCycle.Host.Lemurian, LifeCycle.HostKind(GameHost.playerBody));
        }
    }
}
