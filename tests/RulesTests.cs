/*
 * Tests the rules directly by calling LifeCycle, XenoUtil and XenomorphSkins with prepared bodies,
 * walls or bones. The rules covered are who can be hosted and how a body index maps to a host
 * kind, when evolving is refused, and whether the intro ragdoll appears once per run. Also covered
 * are the nearest-surface search, and the skin mesh fit's mirroring, bone fallback and large index
 * format.
 */
using System;
using System.IO;
using System.Linq;
using RoR2;
using UnityEngine;
using XenomorphSkills.XenomorphStates;
using Xunit;
using static Xenomorph.Tests.TestHost;

namespace Xenomorph.Tests
{
    // The rules the jobs rest on: who can host, when a form evolves, the intro's once-per-run, the
    // surface search and the skin's bone fit.
    public class RulesTests
    {
        [Fact]
        public void OnlyLivingEnemiesThatAreNeitherBossesNorMachinesCanHost()
        {
            var hugger = Form(LifeCycle.Form.Facehugger);
            // Spawns at (5, 0, 5) on the given team, which defaults to Monster.
            CharacterBody Spawn(string name, TeamIndex team = TeamIndex.Monster) => GameHost.SpawnMonster(name, new Vector3(5f, 0f, 5f), team);

            Assert.True(LifeCycle.CanHost(hugger, Spawn("LemurianBody")));
            Assert.False(LifeCycle.CanHost(hugger, Spawn("LemurianBody", TeamIndex.Player)));
            Assert.False(LifeCycle.CanHost(hugger, Spawn("LemurianBody", TeamIndex.Neutral)));
            // A Shopkeeper on the player team can still be hosted, unlike a Lemurian on that team.
            Assert.True(LifeCycle.CanHost(hugger, Spawn("ShopkeeperBody", TeamIndex.Player)));
            // A Titan, a RoboBallMini, the Facehugger itself and a dead Beetle must all be
            // refused.
            Assert.False(LifeCycle.CanHost(hugger, Spawn("TitanBody")));
            Assert.False(LifeCycle.CanHost(hugger, Spawn("RoboBallMiniBody")));
            Assert.False(LifeCycle.CanHost(hugger, hugger));
            var dead = Spawn("BeetleBody");
            dead.healthComponent.Suicide();
            Assert.False(LifeCycle.CanHost(hugger, dead));

            // Lynx Tribe warriors map to the Lynx host. Golems and BodyIndex.None map to None.
            Assert.Equal(LifeCycle.Host.Lynx, LifeCycle.ClassifyHost(BodyCatalog.FindBodyIndex("LynxTribeWarriorBody")));
            Assert.Equal(LifeCycle.Host.None, LifeCycle.ClassifyHost(BodyCatalog.FindBodyIndex("GolemBody")));
            Assert.Equal(LifeCycle.Host.None, LifeCycle.ClassifyHost(BodyIndex.None));
        }

        [Fact]
        public void FormsEvolveOnlyAtTheirThresholdAndTheQueenNever()
        {
            // An int.MaxValue threshold means progress never reaches it for the Queen or the
            // Facehugger.
            Assert.Equal(int.MaxValue, LifeCycle.Threshold(LifeCycle.Form.Queen));
            Assert.Equal(int.MaxValue, LifeCycle.Threshold(LifeCycle.Form.Facehugger));

            var drone = Form(LifeCycle.Form.Drone);
            // One stack short of the threshold, EvolveServer leaves the same player body and does
            // not hand out EvolveSkill.
            drone.SetBuffCount(LifeCycle.ProgressBuff, LifeCycle.Threshold(LifeCycle.Form.Drone) - 1);
            LifeCycle.EvolveServer(drone);
            PlayerLoop.Step();
            Assert.Same(drone, GameHost.playerBody);
            Assert.NotSame(LifeCycle.EvolveSkill, drone.skillLocator.special.skillDef);

            var queen = Form(LifeCycle.Form.Queen);
            // Even 100 stacks do not evolve the Queen.
            queen.SetBuffCount(LifeCycle.ProgressBuff, 100);
            LifeCycle.EvolveServer(queen);
            PlayerLoop.Run(0.5f);
            Assert.Same(queen, GameHost.playerBody);
            Assert.NotSame(LifeCycle.EvolveSkill, queen.skillLocator.special.skillDef);
        }

        [Fact]
        public void IntroBurstPlaysOncePerRunOnTheFirstStageOnly()
        {
            // Counts Commando ragdolls by model name.
            int Ragdolls() => UnityEngine.Object.FindObjectsOfType<RagdollController>().Count(r => r.name.StartsWith("mdlCommando"));
            Boot();
            GameHost.StartRun("XenoLifeCycle");
            Assert.Equal(1, Ragdolls());
            GameHost.NextStage();
            // After a stage change the count is zero, and a fresh run shows one again.
            Assert.Equal(0, Ragdolls());
            GameHost.StartRun("XenoLifeCycle");
            Assert.Equal(1, Ragdolls());
        }

        [Fact]
        public void SurfaceSearchFindsTheNearestSurfaceFacingTheOrigin()
        {
            Boot();
            PlayerLoop.Reset();
            // The wall is centred at z = 3 and is one unit thick, so its near face is at z = 2.5.
            GameHost.AddWall(new Vector3(0f, 5f, 3f), new Vector3(10f, 10f, 1f));

            Assert.True(XenoUtil.FindNearestSurface(new Vector3(0f, 4f, 0f), 10f, out var point, out var normal));
            // From (0, 4, 0) the nearest point is straight ahead on that face, and its normal
            // points back toward the origin.
            Assert.Equal(new Vector3(0f, 4f, 2.5f), point);
            Assert.Equal(Vector3.back, normal);

            // Far from the wall, only the ground is near, and it faces up past the limit.
            Assert.False(XenoUtil.FindNearestSurface(new Vector3(0f, 2f, -20f), 10f, out point, out normal, 0.7f));
            Assert.Equal(Vector3.zero, point);
            Assert.Equal(Vector3.up, normal);
        }

        [Fact]
        public void SkinMeshFitMirrorsWindingAndSendsUnknownBonesToTheRoot()
        {
            Boot();
            var root = new GameObject("Model").transform;
            var bones = new[] { ("Hip", new Vector3(0f, 1f, 0f)), ("Head", new Vector3(0f, 2f, 0.5f)), ("Hand", new Vector3(1f, 1.5f, 0f)) }
                .Select(b => { var t = new GameObject(b.Item1).transform; t.SetParent(root, false); t.localPosition = b.Item2; return t; }).ToArray();
            var renderer = new GameObject("Mesh").AddComponent<SkinnedMeshRenderer>();
            renderer.bones = bones;
            renderer.rootBone = bones[0];
            // Each bind pose is the inverse translation of its bone's local position.
            renderer.sharedMesh = new Mesh { bindposes = bones.Select(b => Matrix4x4.Translate(-b.localPosition)).ToArray() };

            // The file's x runs the other way: a mirrored fit.
            var text = "b Hip 0 1 0\nb Head 0 2 0.5\nb Hand -1 1.5 0\nc 0 1 0 0 0 Hip 1\nc -1 1.5 0 0 0 Tail 1\nc 0 2 0.5 0 0 Head 1\n";
            var mesh = XenomorphSkins.BuildMesh(text, renderer, "Test");

            // Mirroring reverses the winding: corners 0, 1, 2 become 0, 2, 1. The Hand-side
            // corner's x is flipped to +1.
            Assert.Equal(new[] { 0, 2, 1 }, mesh.triangles);
            Assert.Equal(new Vector3(1f, 1.5f, 0f), mesh.vertices[1]);
            // The corner weighted to the unknown "Tail" bone binds to bone 0, the Hip. The Head
            // corner binds to index 1.
            Assert.Equal(0, mesh.boneWeights[1].boneIndex0);
            Assert.Equal(1, mesh.boneWeights[2].boneIndex0);

            // Past 65535 corners the mesh takes 32-bit indices and keeps them all.
            var large = XenomorphSkins.BuildMesh(string.Concat(Enumerable.Repeat("c 0 1 0 0 0 Hip 1\nc 0 2 0.5 0 0 Head 1\nc -1 1.5 0 0 0 Hand 1\n", 21846)), renderer, "Large");
            Assert.Equal(65538, large.vertexCount);
            Assert.Equal(65537, large.triangles.Max());
        }
    }
}
