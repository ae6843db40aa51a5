/*
 * Skill states for the brood and burster forms: a brood summon, a skill definition that gates it,
 * two bites and a timed buff. Animation helpers are looked up on the model and are optional, so a
 * missing model or component only skips the animation. Bites land once at a fixedAge threshold
 * guarded by a flag, and they deal damage only on the authority through XenoMelee.Hit. Summoning
 * and buffs run only where NetworkServer is active.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xenomorph;
using Util = RoR2.Util;

namespace XenomorphSkills.XenomorphStates
{
    // summons a brood through the server
    public class SummonBroodState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_Hiss1_LXeno", gameObject);

            // GetModelTransform may return null, and the ternary keeps GetComponent from being
            // called on it.
            XenoSecondaryMotion motion = GetModelTransform()
                ? GetModelTransform().GetComponent<XenoSecondaryMotion>() : null;
            if (motion) motion.PlayOverhead(0.6f);

            // Only the server summons. Other peers play the hiss and the animation only.
            if (NetworkServer.active)
                LifeCycle.SummonBroodServer(characterBody);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Leaves after 0.6 s, the same length as the overhead motion.
            if (isAuthority && fixedAge >= 0.6f)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // the counted-summon skill def
    public class BroodSkillDef : SkillDef
    {
        /// <summary>
        /// Adds one condition to the base readiness check: the body must exist and carry fewer than
        /// 2 stacks of BroodBuff. At 2 stacks the skill reports not ready, even when stock and
        /// cooldown would allow it.
        /// </summary>
        public override bool IsReady(GenericSkill skillSlot)
        {
            CharacterBody body = skillSlot ? skillSlot.characterBody : null;
            return base.IsReady(skillSlot) && body != null
                && body.GetBuffCount(LifeCycle.BroodBuff) < 2;
        }
    }

    // burster: quick bite
    public class BursterBiteState : BaseSkillState
    {
        private float duration;
        private bool hasBitten;

        public override void OnEnter()
        {
            base.OnEnter();
            // Scales inversely with attack speed: 0.4 s at 1.0 and 0.2 s at 2.0.
            duration = 0.4f / attackSpeedStat;
            StartAimMode(duration + 0.5f);

            BursterMotion motion = GetModelTransform()
                ? GetModelTransform().GetComponent<BursterMotion>() : null;
            if (motion) motion.PlayBite(duration);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Every peer re-aims the hitboxes each tick before the bite, so the hit area follows
            // the aim.
            XenoUtil.AimHitboxes(characterBody, GetAimRay(), FindModelChild("HitboxAim"));

            // The bite lands at 30% of the duration, which is 0.12 s at attack speed 1.
            if (!hasBitten && fixedAge >= duration * 0.3f)
            {
                hasBitten = true;
                Util.PlayAttackSpeedSound("Play_bites_LXeno", gameObject, attackSpeedStat * 1.5f);

                if (isAuthority)
                    XenoMelee.Hit(this, gameObject, GetModelTransform(), "BursterBiteHitBox",
                        1.8f * damageStat * LifeCycle.DamageScale(characterBody), RollCrit(), GetTeam(),
                        DamageSource.Primary, XenomorphContent.ClawHitEffect, XenomorphContent.BiteImpactSound, 150f);
            }

            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // burster: feast — a lunging bite
    public class FeastState : BaseSkillState
    {
        /// <summary>
        /// Timing for the whole lunge: input is steered for the first 0.3 s, the bite comes at 0.3
        /// s, and the state ends at 0.6 s.
        /// </summary>
        private const float duration = 0.6f;
        private const float lungeTime = 0.3f;
        private bool hasBitten;
        private Vector3 direction;

        public override void OnEnter()
        {
            base.OnEnter();
            // The direction is taken once on entry, so the lunge does not follow later aim
            // changes.
            direction = GetAimRay().direction;
            StartAimMode(1.1f, false);
            Util.PlaySound("Play_Hiss1_LXeno", gameObject);

            BursterMotion motion = GetModelTransform()
                ? GetModelTransform().GetComponent<BursterMotion>() : null;
            if (motion) motion.PlayLunge(duration);

            if (isAuthority && characterMotor)
            {
                // Breaking contact with the ground briefly lets the upward part of the velocity
                // take effect.
                characterMotor.Motor.ForceUnground(0.1f);
                // Vertical aim is clamped to at least 0.15, so aiming down still gives a slight
                // hop. For example, an aim of (1, -0.5, 0) becomes (1, 0.15, 0), which normalizes
                // to about (0.989, 0.148, 0) and is then multiplied by 22.
                characterMotor.velocity = new Vector3(direction.x,
                    Mathf.Max(direction.y, 0.15f), direction.z).normalized * 22f;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            XenoUtil.AimHitboxes(characterBody, GetAimRay(), FindModelChild("HitboxAim"));

            // Until the bite, the movement input is held along the lunge direction, so the
            // player's own input cannot steer the lunge.
            if (isAuthority && characterMotor && fixedAge < lungeTime)
                characterMotor.moveDirection = direction;

            if (!hasBitten && fixedAge >= lungeTime)
                Bite();

            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        private void Bite()
        {
            hasBitten = true;
            Util.PlaySound("Play_bites_LXeno", gameObject);
            // The sound plays on every peer, but only the authority deals damage.
            if (!isAuthority) return;

            // Deals 6x damage with the FeastDamage modded type. When anything is hit, speed drops
            // to 20% so the lunge stops at the target. A miss keeps the lunge's momentum.
            if (XenoMelee.Hit(this, gameObject, GetModelTransform(), "BursterBiteHitBox",
                6f * damageStat * LifeCycle.DamageScale(characterBody), RollCrit(), GetTeam(),
                DamageSource.Special, XenomorphContent.ClawHitEffect, XenomorphContent.BiteImpactSound, 300f,
                modded: LifeCycle.FeastDamage) && characterMotor)
                characterMotor.velocity *= 0.2f;
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // burster utility: a timed adrenaline buff
    public class AdrenalineState : BaseSkillState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound("Play_Hiss1_LXeno", gameObject);

            // The 4 s buff is added on the server only. The state ends at once on the authority.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(LifeCycle.AdrenalineBuff, 4f);

            if (isAuthority) outer.SetNextStateToMain();
        }
    }
}
