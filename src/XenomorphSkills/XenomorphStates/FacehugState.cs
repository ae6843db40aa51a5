/*
 * Three chained skill states run a facehugger's attack. The leap launches the body, and on the
 * authority it checks a small sphere around the body each tick for one that FacehugLife.CanHost
 * accepts. A hit passes that GameObject to the latch state, or straight to the burst state when
 * the host is a Newt. Finding nothing ends the leap on landing or after 0.9 s. The latch pins the
 * bug to the victim's face while a FacehugMinigame component runs, and either winning it or losing
 * the victim moves on to the burst. The burst runs the server-side completion once and returns to
 * main after a second.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xenomorph;
using FacehugLife = Xenomorph.LifeCycle;

namespace XenomorphSkills.XenomorphStates
{
    // The leap — the facehugger's whole career in one input. A short hop arc
    // straight into a host; the first one it lands on that can host gets grabbed,
    // and a Newt skips the grab and goes straight to the burst.
    public class FacehugState : BaseSkillState
    {
        /// <summary>
        /// Captured once on entry and used only to build the launch velocity, so the arc never
        /// re-aims mid-flight.
        /// </summary>
        private Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            direction = GetAimRay().direction;
            Util.PlaySound("Play_Hiss1_LXeno", base.gameObject);

            var modelTransform = GetModelTransform();
            var bugMotion = modelTransform ? modelTransform.GetComponent<FacehuggerMotion>() : null;
            if (bugMotion)
            {
                bugMotion.PlayLeap(0.9f);
            }

            // Only the authority drives its motor; ForceUnground stops the grounded motor from
            // pinning the body to the floor before the new velocity takes effect.
            if (base.isAuthority && base.characterMotor)
            {
                base.characterMotor.Motor.ForceUnground();
                // Vertical component is floored at 0.25 before normalizing: a level aim (1,0,0)
                // becomes about (0.97,0.24,0), giving roughly 25.2 forward and 6.3 up at speed 26.
                base.characterMotor.velocity =
                    new Vector3(direction.x, Mathf.Max(direction.y, 0.25f), direction.z).normalized * 26f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Host detection and every transition are decided on the authority; other peers follow
            // the state machine it drives.
            if (!base.isAuthority)
            {
                return;
            }

            var host = FindHost();
            if (host)
            {
                // A Newt host skips the latch entirely and goes straight to the burst with that
                // victim.
                if (FacehugLife.IsNewt(host))
                {
                    outer.SetNextState(new FacehugBurstState { victimObject = host.gameObject });
                }
                else
                {
                    outer.SetNextState(new FacehugLatchState { victimObject = host.gameObject });
                }
                return;
            }

            // Or just land.
            if (base.fixedAge >= 0.9f || (base.fixedAge > 0.2f && base.characterMotor && base.characterMotor.isGrounded))
            {
                // Ends at 0.9 s, or on ground contact once 0.2 s have passed, so the takeoff tick
                // can't read as a landing.
                outer.SetNextStateToMain();
            }
        }

        private CharacterBody FindHost()
        {
            // Searches a 1.6-unit sphere around the body's core on the precise entity layer, so
            // only hurt boxes near the bug count.
            var search = new SphereSearch
            {
                origin = base.characterBody.corePosition,
                radius = 1.6f,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal
            };
            search.RefreshCandidates();
            // Collapses several hurt boxes of one body into one entry, so each candidate body is
            // tested once.
            search.FilterCandidatesByDistinctHurtBoxEntities();
            var hurtBoxes = search.GetHurtBoxes();
            for (int i = 0; i < hurtBoxes.Length; i++)
            {
                // A hurt box without a health component yields a null body, which is still passed
                // to CanHost.
                var hit = hurtBoxes[i].healthComponent ? hurtBoxes[i].healthComponent.body : null;
                if (FacehugLife.CanHost(base.characterBody, hit))
                {
                    // The first accepted body in search order wins; later candidates are not
                    // examined.
                    return hit;
                }
            }
            return null;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // Latched on: the bug holds onto the victim while the latch minigame runs.
    // Winning it bursts; losing the victim ends the hold with nobody to implant.
    public class FacehugLatchState : BaseState
    {
        /// <summary>
        /// Set by the leap before entry and carried to other peers by OnSerialize/OnDeserialize, so
        /// every peer resolves the same victim.
        /// </summary>
        public GameObject victimObject;

        private CharacterBody victim;
        private FacehugMinigame game;
        private FacehuggerMotion motion;
        /// <summary>
        /// Records whether BeginLatchServer accepted the latch; OnExit releases the latch on the
        /// server only when this is true.
        /// </summary>
        private bool latchedOnServer;
        /// <summary>
        /// Marks exits heading into the burst so OnExit leaves the server-side latch in place.
        /// </summary>
        private bool bursting;

        public override void OnEnter()
        {
            base.OnEnter();
            victim = victimObject ? victimObject.GetComponent<CharacterBody>() : null;
            Util.PlaySound("Play_Hiss1_LXeno", base.gameObject);

            var modelTransform = GetModelTransform();
            motion = modelTransform ? modelTransform.GetComponent<FacehuggerMotion>() : null;
            if (motion)
            {
                motion.gripping = true;
            }

            if (NetworkServer.active)
            {
                latchedOnServer = FacehugLife.BeginLatchServer(base.characterBody, victim);
            }

            if (!base.isAuthority)
            {
                return;
            }

            // The minigame exists only on the authority, which is the only peer reading Succeeded;
            // OnExit destroys it.
            game = base.gameObject.AddComponent<FacehugMinigame>();
            game.body = base.characterBody;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!base.isAuthority)
            {
                return;
            }

            // The victim is gone (died, or removed): burst with nobody to implant.
            if (!victim || !victim.healthComponent || !victim.healthComponent.alive)
            {
                bursting = true; // nobody's left to implant
                outer.SetNextState(new FacehugBurstState { victimObject = null });
                return;
            }

            // Held on tight: stay planted on the victim's face, riding whatever they do.
            var face = victim.aimOrigin;
            // Facing is the victim's aim flattened onto the ground plane, falling back to their
            // transform's forward when there is no input bank or the aim is nearly vertical.
            var facing = victim.inputBank
                ? Vector3.ProjectOnPlane(victim.inputBank.aimDirection, Vector3.up).normalized
                : victim.gameObject.transform.forward;
            if (facing.sqrMagnitude < 0.01f)
            {
                facing = victim.gameObject.transform.forward;
            }
            // With victim radius 1 the bug sits 0.6 in front of the victim's aim origin and 0.35
            // below it.
            var spot = face + facing * (victim.radius * 0.6f) - Vector3.up * 0.35f;

            if (base.characterMotor)
            {
                // Velocity is cleared and the position re-snapped every tick, so the bug rides the
                // victim's movement instead of drifting.
                base.characterMotor.velocity = Vector3.zero;
                base.characterMotor.Motor.SetPosition(spot);
            }

            if (base.characterDirection)
            {
                // The bug faces opposite the victim's facing, looking back into their face.
                base.characterDirection.forward = -facing;
            }

            // Through: BURST.
            if (game && game.Succeeded)
            {
                bursting = true;
                outer.SetNextState(new FacehugBurstState { victimObject = victimObject });
            }
        }

        public override void OnExit()
        {
            if (game)
            {
                Destroy(game);
            }
            if (motion)
            {
                motion.gripping = false;
            }
            // Release only what this state itself latched on the server, and never when the exit
            // leads into a burst.
            if (NetworkServer.active && latchedOnServer && !bursting)
            {
                FacehugLife.ReleaseLatchServer(base.characterBody, victim);
            }
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // Write and read order must match between OnSerialize and OnDeserialize.
            writer.Write(victimObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            victimObject = reader.ReadGameObject();
        }

        // Holding is ON the bug — nothing else gets to interrupt it.
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }

    // Burst: the chestburst, and whatever it lands on. Server end doesn't wait on the
    // clip.
    public class FacehugBurstState : BaseState
    {
        public GameObject victimObject;

        /// <summary>
        /// Keeps CompleteFacehugServer to a single call even though FixedUpdate repeats.
        /// </summary>
        private bool done;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_bites_LXeno", base.gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // The server completes on its first tick without waiting for the authority's timer; a
            // latch that lost its victim passes a null body here.
            if (!done && NetworkServer.active)
            {
                done = true;
                FacehugLife.CompleteFacehugServer(base.characterBody,
                    victimObject ? victimObject.GetComponent<CharacterBody>() : null);
            }
            // Only the authority leaves the state, after one second.
            if (base.isAuthority && base.fixedAge > 1.0f)
            {
                outer.SetNextStateToMain();
            }
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            writer.Write(victimObject);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            victimObject = reader.ReadGameObject();
        }

        // The bug never gets skipped mid-burst.
        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }
}
