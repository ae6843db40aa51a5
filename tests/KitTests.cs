/*
 * Fires the Xenomorph survivor's own skills through simulated presses and checks damage, state
 * machine names, buffs, projectiles and positions afterwards. Each case starts a fresh run with
 * Start, optionally choosing a skill variant. It spawns Beetles or walls at fixed spots, then
 * alternates Press and PlayerLoop.Run so that timings such as charge, cooldown and stealth length
 * are measured in simulated seconds. The last case builds a bare ClimbCamera and camera rig by
 * hand to check the override hand-off without a body.
 */
using System.Linq;
using R2API;
using RoR2;
using UnityEngine;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // The Xenomorph's own kit, fired as the player fires it.
    public class KitTests
    {
        [Fact]
        public void ClawSwipeHitsTwiceInFrontThenReturnsToIdle()
        {
            var xeno = Start("Xenomorph");
            var beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(0f, 0f, 2f));

            Press("skill1");
            PlayerLoop.Run(0.6f);

            // Two swipes at 1.4x each come to 2.8x damage. Afterwards the "Claws" state machine
            // must be back to Idle.
            Assert.Equal(2f * 1.4f * xeno.damage, Lost(beetle), 2);
            Assert.Equal("Idle", State(xeno, "Claws"));

            // At nothing: no one is hurt and nothing is logged.
            beetle.healthComponent.Suicide();
            // Console output is captured into a StringWriter, and the finally block always
            // restores the old writer so a failure cannot leave the console redirected. An empty
            // string then proves a swipe at nothing writes nothing.
            var log = new System.IO.StringWriter();
            var console = System.Console.Out;
            System.Console.SetOut(log);
            try
            {
                Press("skill1");
                PlayerLoop.Run(0.6f);
            }
            finally { System.Console.SetOut(console); }
            Assert.Equal("", log.ToString());
        }

        [Fact]
        public void TailStabChargesWhileHeldAndStunsOnRelease()
        {
            var xeno = Start("Xenomorph");
            var beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(0f, 0f, 2f));

            // Holding the button for 1.6 seconds is the full charge. It must deal 10x and put the
            // Beetle's "Body" state machine into StunState.
            Press("skill2", 1.6f);
            PlayerLoop.Run(0.2f);

            Assert.Equal(10f * xeno.damage, Lost(beetle), 2);
            Assert.Equal("StunState", State(beetle, "Body"));

            // A quick tap, once the stab is ready again, does about 3x.
            PlayerLoop.Run(4f);
            float before = Lost(beetle);
            Press("skill2", 0.01f);
            PlayerLoop.Run(0.5f);
            Assert.InRange(Lost(beetle) - before, 3f * xeno.damage, 3.2f * xeno.damage);
        }

        [Fact]
        public void TailSweepKnocksBackBothSidesAndFlingsAcidWhileBleeding()
        {
            // Variant 1 of the secondary is chosen, and that is the sweep fired here with skill2.
            var xeno = Start("Xenomorph", ("secondary", 1));
            var left = GameHost.SpawnMonster("BeetleBody", new Vector3(-2f, 0f, 2f));
            var right = GameHost.SpawnMonster("BeetleBody", new Vector3(2f, 0f, 2f));
            // One Bleeding stack makes the sweep also fling acid.
            xeno.SetBuffCount(RoR2Content.Buffs.Bleeding, 1);

            Press("skill2");
            PlayerLoop.Run(0.55f);

            Assert.Equal(4f * xeno.damage, Lost(left), 2);
            Assert.Equal(4f * xeno.damage, Lost(right), 2);
            // Both Beetles start 2 units to the side and must end more than 2.5 units out, each
            // pushed away on its own side.
            Assert.True(left.footPosition.x < -2.5f && right.footPosition.x > 2.5f);
            // Only acid projectiles above a height of 1 are counted, and there must be seven of
            // them.
            Assert.Equal(7, RoR2.Projectile.ProjectileController.Live.Count(p => p.name.StartsWith("XenoAcidBlood") && p.transform.position.y > 1f));
        }

        [Fact]
        public void PounceBlastsOnLandingAndClingsToAWallAhead()
        {
            var xeno = Start("Xenomorph");
            // Where the leap touches down: the blast comes on landing, not on the way.
            var beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(0f, 0f, 27f));
            // The upward aim carries the leap out to the Beetle 27 units ahead. The 5x check after
            // 1.5 seconds therefore tests the blast at touchdown.
            Aim(new Vector3(0f, 0.3f, 1f));

            Press("skill3");
            PlayerLoop.Run(1.5f);

            Assert.Equal(5f * xeno.damage, Lost(beetle), 2);
            Assert.Equal("XenoBaseState", State(xeno, "Body"));

            // A level aim is back on the ground before the minimum: that landing still sets it off.
            xeno = Start("Xenomorph");
            beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(1f, 0f, 17f));
            // Aiming 45 degrees down shortens the leap so it lands near the Beetle at 17 units.
            // The Beetle is also offset one unit sideways.
            Aim(new Vector3(0f, -1f, 1f));
            Press("skill3");
            PlayerLoop.Run(1f);

            Assert.Equal(5f * xeno.damage, Lost(beetle), 2);
            Assert.Equal("XenoBaseState", State(xeno, "Body"));

            xeno = Start("Xenomorph");
            // The wall is centred 8 units ahead and is 1 unit thick, so its near face is at z =
            // 7.5. A leap aimed slightly up meets it within 0.7 seconds and enters XenoClimbState.
            GameHost.AddWall(new Vector3(0f, 3f, 8f), new Vector3(10f, 6f, 1f));
            Aim(new Vector3(0f, 0.3f, 1f));
            Press("skill3");
            PlayerLoop.Run(0.7f);

            Assert.Equal("XenoClimbState", State(xeno, "Body"));
        }

        [Fact]
        public void WallClimbCrawlsAlongTheWallAndLetsGo()
        {
            var xeno = Start("Xenomorph");
            GameHost.AddWall(new Vector3(0f, 5f, 8f), new Vector3(10f, 10f, 1f));
            Aim(new Vector3(0f, 0.3f, 1f));
            Press("skill3");
            PlayerLoop.Run(1f);
            float height = xeno.footPosition.y;

            Aim(Vector3.up);
            // Axis 1 is held at full for half a second while aiming up. The body must climb more
            // than 2 units, stay within 1.5 of z = 7 on the wall face, and have its camera more
            // than 14 units behind its feet.
            GameHost.playerInput.SetAxis(1, 1f);
            PlayerLoop.Run(0.5f);
            GameHost.playerInput.SetAxis(1, 0f);

            Assert.Equal("XenoClimbState", State(xeno, "Body"));
            Assert.True(xeno.footPosition.y > height + 2f);
            Assert.True(Mathf.Abs(xeno.footPosition.z - 7f) < 1.5f);
            Assert.True(CameraRigController.readOnlyInstancesList.Single(r => r.target == xeno.gameObject).currentCameraState.position.z < xeno.footPosition.z - 14f);

            Aim(Vector3.back);
            Press("skill3");
            // The state is read straight after the press with no loop run. Pressing skill3 while
            // aiming away from the wall must switch to XenoLeapState at once.
            Assert.Equal("XenoLeapState", State(xeno, "Body"));

            xeno = Start("Xenomorph");
            GameHost.AddWall(new Vector3(0f, 5f, 8f), new Vector3(10f, 10f, 1f));
            Aim(new Vector3(0f, 0.3f, 1f));
            Press("skill3");
            PlayerLoop.Run(1f);
            // Jump on the wall must return the body to XenoBaseState.
            Press("jump");

            Assert.Equal("XenoBaseState", State(xeno, "Body"));
        }

        [Fact]
        public void AmbushCloaksAndAnAttackOpensTheDoubleDamageWindow()
        {
            // Variant 1 of the utility is chosen, which this test fires with skill3.
            var xeno = Start("Xenomorph", ("utility", 1));
            var beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(0f, 0f, 2f));

            Press("skill3");
            PlayerLoop.Run(0.2f);
            Assert.Equal("XenoStealthState", State(xeno, "Stealth"));
            // While cloaked, the "Body" machine reports XenoClimbState as well as the Stealth
            // machine's state.
            Assert.True(xeno.HasBuff(RoR2Content.Buffs.Cloak) && xeno.HasBuff(RoR2Content.Buffs.CloakSpeed));
            Assert.Equal("XenoClimbState", State(xeno, "Body"));

            Press("skill1");
            PlayerLoop.Run(0.5f);
            Assert.Equal("XenoAmbushState", State(xeno, "Stealth"));
            Assert.True(xeno.HasBuff(XenomorphContent.AmbushBuff));
            // The attack from stealth doubles the two 1.4x swipes: 2 x 2 x 1.4 = 5.6 times damage.
            Assert.Equal(2f * 2f * 1.4f * xeno.damage, Lost(beetle), 2);

            // After 1.1 more seconds the ambush buff is gone and the Stealth machine is Idle
            // again.
            PlayerLoop.Run(1.1f);
            Assert.False(xeno.HasBuff(XenomorphContent.AmbushBuff));
            Assert.Equal("Idle", State(xeno, "Stealth"));

            // The 10-second wait clears the cooldown. The next stealth is then left without an
            // attack for 15.1 seconds: it must have ended by itself, with 9.5 to 10 seconds of
            // utility cooldown still remaining.
            PlayerLoop.Run(10f);
            Press("skill3");
            PlayerLoop.Run(15.1f);
            Assert.Equal("Idle", State(xeno, "Stealth"));
            Assert.InRange(xeno.skillLocator.utility.cooldownRemaining, 9.5f, 10f);
        }

        [Fact]
        public void HeadbiteKillsCarryTheHeadbiteType()
        {
            var xeno = Start("Xenomorph");
            var beetle = GameHost.SpawnMonster("BeetleBody", new Vector3(0f, 0f, 2f));
            Press("skill4");
            PlayerLoop.Run(1.5f);
            // A headbite deals 12x to the Beetle in front.
            Assert.Equal(12f * xeno.damage, Lost(beetle), 2);

            var wisp = GameHost.SpawnMonster("WispBody", new Vector3(2f, 0f, 0f));
            Aim(Vector3.right);
            DamageReport death = null;
            // The handler keeps only the Wisp's death report. It is removed after the loop runs,
            // so later runs do not keep writing into it.
            System.Action<DamageReport> onDeath = r => { if (r.victimBody == wisp) death = r; };
            GlobalEventManager.onCharacterDeathGlobal += onDeath;
            // Seven seconds let the special come off cooldown before the second headbite.
            PlayerLoop.Run(7f);
            Press("skill4");
            PlayerLoop.Run(1.5f);
            GlobalEventManager.onCharacterDeathGlobal -= onDeath;

            Assert.NotNull(death);
            // The killing blow's DamageInfo must carry the Headbite modded damage type.
            Assert.True(death.damageInfo.HasModdedDamageType(XenomorphDamageTypes.Headbite));
        }

        [Fact]
        public void ClimbCameraTakesTheRigsViewAndHandsItBack()
        {
            TestHost.Boot();
            PlayerLoop.Reset();
            var wall = new GameObject("ClimbCamera");
            // Yawed 90 degrees, the object's forward is +x. The expected camera spot is one unit
            // up and five units back along -x, that is (-4, 3, 3).
            wall.transform.SetPositionAndRotation(new Vector3(1f, 2f, 3f), Quaternion.Euler(0f, 90f, 0f));
            var climb = wall.AddComponent<ClimbCamera>();
            var rig = new GameObject("CameraRig").AddComponent<CameraRigController>();
            rig.target = wall;
            rig.SetOverrideCam(climb, 0f);
            PlayerLoop.Step();

            Assert.Equal(new Vector3(1f, 3f, 3f) + Vector3.left * 5f, rig.currentCameraState.position);

            // LeaveWall deactivates the object at once. The rig must still hold this override at
            // 0.5 seconds and have let it go by 1.1 seconds.
            climb.LeaveWall();
            Assert.False(wall.activeSelf);
            PlayerLoop.Run(0.5f);
            Assert.Same(climb, rig.overrideCam);
            PlayerLoop.Run(0.6f);
            Assert.Null(rig.overrideCam);
        }
    }
}
