/*
 * Melee and roar behaviour for the xenomorph. A shared helper builds and fires an OverlapAttack on
 * a named hitbox group, and the three-step claw combo uses it. A roar weakens nearby enemies and
 * heals per target caught, and an evolve state roots and heals the body before the server advances
 * its stage. Every shown call to XenoMelee.Hit is made on the authority, while buffs, healing and
 * evolving run only where NetworkServer is active. The claw step comes in through SetStep and is
 * serialized, so peers play the same swing.
 */
using EntityStates;
using R2API;
using RoR2;
using RoR2.Audio;
using UnityEngine;
using UnityEngine.Networking;
using Xenomorph;
using Util = RoR2.Util;

namespace XenomorphSkills.XenomorphStates
{
    // hitbox-driven melee: fires a stock overlap attack on a named hitbox group
    internal static class XenoMelee
    {
        /// <summary>
        /// Returns false without attacking when the model has no hitbox group with that name.
        /// Otherwise it returns the result of OverlapAttack.Fire, which FeastState uses to tell
        /// whether the bite connected.
        /// </summary>
        public static bool Hit(EntityStates.BaseState state, GameObject bodyObject, Transform model, string group,
            float damage, bool crit, TeamIndex team, DamageSource source, GameObject hitEffect,
            NetworkSoundEventDef sound, float push, Vector3 force = default, DamageAPI.ModdedDamageType? modded = null,
            DamageType type = DamageType.Generic)
        {
            HitBoxGroup hitBoxGroup = XenoUtil.FindHitBoxGroup(model, group);
            if (!hitBoxGroup) return false;

            // A new attack is built on every call with a proc coefficient fixed at 1. A null sound
            // maps to NetworkSoundEventIndex.Invalid.
            OverlapAttack attack = new OverlapAttack
            {
                attacker = bodyObject,
                inflictor = bodyObject,
                teamIndex = team,
                damage = damage,
                damageType = type,
                procCoefficient = 1f,
                hitEffectPrefab = hitEffect,
                forceVector = force,
                pushAwayForce = push,
                hitBoxGroup = hitBoxGroup,
                isCrit = crit,
                impactSound = sound ? sound.index : NetworkSoundEventIndex.Invalid
            };
            attack.damageType.damageSource = source;

            // The modded damage type is attached only when a caller supplies one, and only
            // FeastState does.
            if (modded != null)
                DamageAPI.AddModdedDamageType(attack, modded.Value);

            return attack.Fire();
        }
    }

    // claws: two swipes and a heavier finisher that also flings acid
    public class ClawComboState : BaseSkillState, RoR2.Skills.SteppedSkillDef.IStepSetter
    {
        /// <summary>
        /// Also used as the muzzle name for the swipe effects, so the effects appear at the hitbox.
        /// </summary>
        private const string hitboxName = "ClawSwipeHitBox";

        private int step;
        private float duration;
        private float hitTime;
        private bool hasHit;
        private Animator animator;

        /// <summary>
        /// The stepped skill def sets the step before OnEnter. Steps 0 and 1 are swipes, and any
        /// step of 2 or more is the finisher.
        /// </summary>
        public void SetStep(int i) => step = i;

        public override void OnEnter()
        {
            base.OnEnter();
            bool finisher = step >= 2;

            // At attack speed 1, a swipe lasts 0.6 s and hits at 0.21 s. The finisher lasts 0.85 s
            // and hits at 0.425 s.
            duration = (finisher ? 0.85f : 0.6f) / attackSpeedStat;
            hitTime = duration * (finisher ? 0.5f : 0.35f);

            animator = GetModelAnimator();
            StartAimMode(duration + 0.5f);
            XenoUtil.DropFromWall(gameObject, isAuthority);

            if (animator)
            {
                animator.SetBool("inCombat", true);

                if (!finisher)
                {
                    // A negative index means the animator has no such layer, and the swipe clip is
                    // skipped.
                    int gesture = animator.GetLayerIndex("Gesture, Override");
                    if (gesture >= 0)
                    {
                        // The playback rate is scaled to the duration, giving about 0.458 at 0.6
                        // s. Step 0 starts the clip 45% of the way through, and step 1 starts it
                        // from the beginning.
                        animator.SetFloat("Claws.playbackRate", 0.275f / duration);
                        animator.Play("ClawSwipe", gesture, step == 0 ? 0.45f : 0f);
                    }
                }
            }

            if (finisher)
            {
                XenoSecondaryMotion motion = GetModelTransform()
                    ? GetModelTransform().GetComponent<XenoSecondaryMotion>() : null;
                if (motion) motion.PlayOverhead(duration);
                Util.PlaySound("Play_Hiss1_LXeno", gameObject);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            XenoUtil.AimHitboxes(characterBody, GetAimRay(), FindModelChild("HitboxAim"));

            // Runs on every peer for the sound. Strike returns early everywhere except on the
            // authority.
            if (!hasHit && fixedAge >= hitTime)
                Strike();

            if (isAuthority && fixedAge >= duration)
                outer.SetNextStateToMain();
        }

        private void Strike()
        {
            hasHit = true;
            bool finisher = step >= 2;

            Util.PlayAttackSpeedSound("Play_claw_LXeno", gameObject, attackSpeedStat);
            if (!isAuthority) return;

            // Step 0 uses the left effect and later steps use the right one. The finisher then
            // adds the left effect as well, so it shows both.
            GameObject effect = step == 0
                ? XenomorphContent.ClawLeftEffect
                : XenomorphContent.ClawRightEffect;
            if (effect)
                EffectManager.SimpleMuzzleFlash(effect, gameObject, hitboxName, true);

            if (finisher && XenomorphContent.ClawLeftEffect)
                EffectManager.SimpleMuzzleFlash(XenomorphContent.ClawLeftEffect, gameObject, hitboxName, true);

            // Ambush and life-cycle scaling are multiplied together. With a damageStat of 12 and a
            // multiplier of 1, a swipe deals 19.2 and the finisher 38.4.
            float damageMultiplier = XenoUtil.AmbushMultiplier(gameObject)
                * LifeCycle.DamageScale(characterBody);
            float damage = (finisher ? 3.2f : 1.6f) * damageStat * damageMultiplier;

            // The finisher pushes harder (900 against 300) and adds a downward force of 600. The
            // damage type comes from the body's life-cycle stage.
            XenoMelee.Hit(this, gameObject, GetModelTransform(), hitboxName, damage, RollCrit(), GetTeam(),
                DamageSource.Primary, XenomorphContent.ClawHitEffect, XenomorphContent.ClawImpactSound,
                finisher ? 900f : 300f, finisher ? Vector3.down * 600f : Vector3.zero,
                type: LifeCycle.ClawDamageType(characterBody));

            if (finisher)
                AddRecoil(-1f, -2f, -0.5f, 0.5f);

            // Acid is flung on every strike. Its damage uses the multiplier but not the 1.6x or
            // 3.2x step coefficient.
            if (XenomorphContent.AcidBloodPrefab)
                LifeCycle.FlingAcid(characterBody, GetAimRay(), damageStat * damageMultiplier,
                    RollCrit(), XenomorphContent.AcidBloodPrefab);
        }

        public override void OnExit()
        {
            // Clears the flag set on entry so the animator leaves combat even when the swing is
            // interrupted.
            if (animator) animator.SetBool("inCombat", false);
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The step is sent as one byte, so it must stay within 0 to 255 to arrive intact.
            writer.Write((byte)step);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            step = reader.ReadByte();
        }

        /// <summary>
        /// Once the hit has landed, any state may interrupt, which lets the next combo step start
        /// early.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority()
            => fixedAge >= hitTime ? InterruptPriority.Any : InterruptPriority.Skill;
    }

    // roar: weakens enemies around the body and heals a little for each one caught
    public class RoarState : BaseSkillState
    {
        private bool hasRoared;

        public override void OnEnter()
        {
            base.OnEnter();
            XenoUtil.DropFromWall(gameObject, isAuthority);

            // Together with the zeroed input in FixedUpdate, this roots the body for the whole
            // roar.
            if (characterMotor)
                characterMotor.velocity = Vector3.zero;

            Util.PlaySound("Play_Hiss1_LXeno", gameObject);
            Util.PlaySound("Play_pain_LXeno", gameObject);
            PlayAnimation("Headbite, Override", "Headbite", "Bite.playbackRate",
                1.04f, 0f);

            XenoSecondaryMotion motion = GetModelTransform()
                ? GetModelTransform().GetComponent<XenoSecondaryMotion>() : null;
            if (motion) motion.PlayArmsBack(1.04f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor && isAuthority)
                characterMotor.moveDirection = Vector3.zero;

            // The roar fires once, at about 0.24 s, and the state ends at 0.8 s.
            if (!hasRoared && fixedAge >= 0.24000001f)
                Roar();

            if (isAuthority && fixedAge >= 0.8f)
                outer.SetNextStateToMain();
        }

        private void Roar()
        {
            hasRoared = true;

            // Spawned on each peer without network transmission, so every client shows it once
            // without duplicates.
            GameObject blast = EntityStates.JellyfishMonster.JellyNova.novaEffectPrefab;
            if (blast)
                EffectManager.SpawnEffect(blast,
                    new EffectData { origin = characterBody.corePosition, scale = 18f },
                    false);

            if (!NetworkServer.active) return;

            SphereSearch search = new SphereSearch
            {
                origin = characterBody.corePosition,
                radius = 18f,
                mask = LayerIndex.entityPrecise.mask,
                queryTriggerInteraction = QueryTriggerInteraction.UseGlobal,
            };
            // Keeps enemy hurtboxes only and counts one per entity, so a body with several
            // hurtboxes is weakened and counted once.
            HurtBox[] targets = search.RefreshCandidates()
                .FilterCandidatesByHurtBoxTeam(TeamMask.GetEnemyTeams(GetTeam()))
                .FilterCandidatesByDistinctHurtBoxEntities()
                .GetHurtBoxes();

            int hitCount = 0;
            foreach (HurtBox h in targets)
            {
                CharacterBody body = h.healthComponent ? h.healthComponent.body : null;
                if (!body || !body.healthComponent.alive) continue;

                body.AddTimedBuff(RoR2Content.Buffs.Weak, 6f);
                hitCount++;
            }

            // Heals 3% per target, capped at 30%. For example, 4 targets heal 12%, and 10 or more
            // heal 30%.
            if (hitCount > 0 && healthComponent)
                healthComponent.HealFraction(
                    Mathf.Min(0.3f, 0.03f * hitCount),
                    default);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // evolution: a second rooted in place while healing half, then the server
    // moves the body on to its next stage
    public class LifeCycleEvolveState : BaseState
    {
        private bool done;

        public override void OnEnter()
        {
            base.OnEnter();
            XenoUtil.DropFromWall(gameObject, isAuthority);
            Util.PlaySound("Play_Hiss1_LXeno", gameObject);
            Util.PlaySound("Play_pain_LXeno", gameObject);

            Transform m = GetModelTransform();

            BursterMotion burster = m ? m.GetComponent<BursterMotion>() : null;
            if (burster) burster.PlayEvolve(1f);

            XenoSecondaryMotion overhead = m
                ? m.GetComponent<XenoSecondaryMotion>() : null;
            if (overhead) overhead.PlayOverhead(1f);

            // The 1.5 s of invincibility outlasts the 1 s evolve, which covers the stage change.
            if (NetworkServer.active)
                characterBody.AddTimedBuff(RoR2Content.Buffs.HiddenInvincibility,
                    1.5f);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (characterMotor)
            {
                characterMotor.moveDirection = Vector3.zero;
                // Velocity is cleared only when grounded, so a body that is in the air still falls
                // while its input stays zeroed.
                if (isAuthority && characterMotor.isGrounded)
                    characterMotor.velocity = Vector3.zero;
            }

            // Heals 0.5 times the tick length each server tick, which comes to about half of full
            // health over the 1 s.
            if (healthComponent && NetworkServer.active)
                healthComponent.HealFraction(Time.fixedDeltaTime * 0.5f, default);

            // Runs once at 1 s. Every peer shows the effect locally, the server evolves the body,
            // and the authority leaves the state.
            if (!done && fixedAge >= 1f)
            {
                done = true;

                if (XenomorphContent.AcidImpactEffect)
                    EffectManager.SpawnEffect(XenomorphContent.AcidImpactEffect,
                        new EffectData { origin = characterBody.corePosition, scale = 4f },
                        false);

                if (NetworkServer.active)
                    LifeCycle.EvolveServer(characterBody);

                if (isAuthority)
                    outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Vehicle priority is higher than skill priority, so skill states cannot interrupt the
        /// evolve.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Vehicle;
    }
}
