/*
 * Runs on its own state machine beside the Body machine. The server holds both cloak buffs for the
 * whole state, and OnExit removes them. The authority keeps pushing the Body machine into the
 * climb when it is in its main state and near a surface. A combat skill hook swaps this state for
 * the ambush, and fifteen seconds of age returns it to main.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace XenomorphSkills.XenomorphStates
{
    //  Cloaked hunting. Puts the body into the climb when a surface is at hand; attacking with a
    //  combat skill turns the hunt into an ambush. Ends on its own after fifteen seconds.
    public class XenoStealthState : BaseState
    {
        /// <summary>
        /// Matches the literal name that AmbushMultiplier looks up.
        /// </summary>
        public const string MachineName = "Stealth";

        private EntityStateMachine bodyMachine;

        /// <summary>
        /// Starting at negative infinity means the grace check never blocks the first attempt.
        /// </summary>
        private float leftCrawlTime = float.NegativeInfinity;

        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active && base.characterBody)
            {
                base.characterBody.AddBuff(RoR2Content.Buffs.Cloak);
                base.characterBody.AddBuff(RoR2Content.Buffs.CloakSpeed);
            }
            if (base.characterBody)
            {
                // Subscribed on every instance; OnExit unsubscribes under the same check.
                base.characterBody.onSkillActivatedAuthority += OnSkillActivatedAuthority;
            }
            SmokePuff(base.gameObject, base.characterBody);
            XenoUtil.PlaySound(EntityStates.Bandit2.StealthMode.enterStealthSound, base.gameObject);
            Util.PlaySound("Play_Hiss1_LXeno", base.gameObject);

            this.bodyMachine = EntityStateMachine.FindByCustomName(base.gameObject, "Body");

            if (base.isAuthority)
            {
                // A forced attempt skips the grace period, but an airborne body still needs a
                // surface within 2.5 units.
                TryCrawl(true);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (!base.isAuthority)
            {
                return;
            }

            if (base.fixedAge >= 15f)
            {
                this.outer.SetNextStateToMain();
                return;
            }

            //  Still climbing: remember when, so a step off a ledge gets a short grace.
            if (this.bodyMachine && this.bodyMachine.state is XenoClimbState)
            {
                // Updated every tick while climbing, so once the climb ends, fixedAge minus this
                // value is the time since it ended.
                this.leftCrawlTime = base.fixedAge;
                return;
            }

            TryCrawl(false);
        }

        //  A combat skill other than the utility turns the hunt into an ambush.
        private void OnSkillActivatedAuthority(GenericSkill skill)
        {
            if (!skill || !skill.skillDef || !skill.skillDef.isCombatSkill)
            {
                return;
            }
            if (base.skillLocator && ReferenceEquals(skill, base.skillLocator.utility))
            {
                return;
            }
            // Replacing this state runs OnExit, which removes the cloak buffs and the hook.
            this.outer.SetNextState(new XenoAmbushState());
        }

        //  Moves the body machine into the climb, but only from its main state. Unless forced,
        //  an airborne body waits out a short grace and then needs a surface close by.
        private void TryCrawl(bool force)
        {
            if (!this.bodyMachine || this.bodyMachine.state == null || !base.characterMotor)
            {
                return;
            }
            if (this.bodyMachine.state is XenoClimbState)
            {
                return;
            }
            // Only the main state can be replaced, so other body states such as a leap are not cut
            // short.
            if (this.bodyMachine.state.GetType() != this.bodyMachine.mainStateType.stateType)
            {
                return;
            }
            bool grounded = base.characterMotor.isGrounded;
            UnityEngine.Vector3 point;
            UnityEngine.Vector3 normal;
            if (!force && !grounded)
            {
                // If the climb ended at 5.0 s, an airborne body cannot re-attach until 5.4 s.
                if (base.fixedAge - this.leftCrawlTime < 0.4f)
                {
                    return;
                }
                if (!XenoUtil.FindNearestSurface(base.characterBody.corePosition, 2.5f, out point, out normal))
                {
                    return;
                }
            }
            else if (!grounded && !XenoUtil.FindNearestSurface(base.characterBody.corePosition, 2.5f, out point, out normal))
            {
                return;
            }
            // A grounded body always reaches this line, forced or not.
            this.bodyMachine.SetNextState(EntityStateCatalog.InstantiateState(typeof(XenoClimbState)));
        }

        public override void OnExit()
        {
            if (base.characterBody)
            {
                base.characterBody.onSkillActivatedAuthority -= OnSkillActivatedAuthority;
            }
            if (NetworkServer.active && base.characterBody)
            {
                base.characterBody.RemoveBuff(RoR2Content.Buffs.Cloak);
                base.characterBody.RemoveBuff(RoR2Content.Buffs.CloakSpeed);
            }
            // The exit sound is skipped while the machine is being destroyed.
            if (!this.outer.destroying)
            {
                XenoUtil.PlaySound(EntityStates.Bandit2.StealthMode.exitStealthSound, base.gameObject);
            }
            base.OnExit();
        }

        /// <summary>
        /// Used by other states too; the effect is spawned with transmit set to false.
        /// </summary>
        internal static void SmokePuff(GameObject bodyObject, CharacterBody body)
        {
            GameObject puff = EntityStates.Bandit2.StealthMode.smokeBombEffectPrefab;
            if (puff && body)
            {
                EffectManager.SpawnEffect(puff, new EffectData
                {
                    origin = body.footPosition,
                    rotation = Quaternion.identity,
                    scale = 1f
                }, false);
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
