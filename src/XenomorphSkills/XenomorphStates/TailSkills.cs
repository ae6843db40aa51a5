/*
 * Two tail attacks pass the aim ray to XenoUtil.AimHitboxes with the model's HitboxAim child every
 * tick. The stab charges while the key is held and strikes when the state exits, scaling damage
 * with charge time; the sweep strikes once partway through a fixed duration. In both, animation
 * and sound play on every peer, while the OverlapAttack and the sweep's acid projectiles run only
 * on the authority. Both tag damage as secondary-skill and multiply it by
 * XenoUtil.AmbushMultiplier.
 */
using EntityStates;
using EntityStates.Merc;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;
using Xenomorph;

namespace XenomorphSkills.XenomorphStates
{
    // The tail stab: hold to charge, release to stab. A full charge hits far harder
    // than a quick jab; reaching full charge hisses and flashes at the tail tip.
    public class TailStabState : BaseSkillState
    {
        /// <summary>
        /// Filled from serialized state configuration; a missing impactSound falls back to
        /// NetworkSoundEventIndex.Invalid.
        /// </summary>
        [SerializeField] public NetworkSoundEventDef impactSound;
        [SerializeField] public GameObject swingEffectPrefab;
        [SerializeField] public GameObject readyEffectPrefab;
        [SerializeField] public GameObject hitEffectPrefab;

        private const string hitboxName = "TailStabHitBox";
        private const float pushForce = 300f;

        /// <summary>
        /// Seconds to full charge, fixed at entry from attack speed.
        /// </summary>
        private float chargeDuration;
        /// <summary>
        /// Latches so the ready hiss and flash happen once per charge.
        /// </summary>
        private bool fullyCharged;
        /// <summary>
        /// Keeps Stab to one call per state instance.
        /// </summary>
        private bool hasStabbed;
        private Animator animator;

        // 0 = a tap, 1 = fully charged; past the window it holds at 1.
        private float ChargeFraction =>
            chargeDuration > 0f ? Mathf.Clamp01(base.fixedAge / chargeDuration) : 1f;

        public override void OnEnter()
        {
            base.OnEnter();
            // 1.5s to full on 1 attack speed.
            chargeDuration = 1.5f / base.attackSpeedStat;
            animator = GetModelAnimator();
            if (animator)
            {
                animator.SetBool("inCombat", true);
                animator.SetBool("stabPrep", true);
            }
            XenoUtil.DropFromWall(base.gameObject, base.isAuthority);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            StartAimMode(0.5f); // aim stays with the camera
            XenoUtil.AimHitboxes(base.characterBody, GetAimRay(), FindModelChild("HitboxAim"));
            // Fires once, on the first tick at or past the charge duration.
            if (!fullyCharged && base.fixedAge >= chargeDuration)
            {
                fullyCharged = true;
                Util.PlaySound("Play_Hiss1_LXeno", base.gameObject);
                if (base.isAuthority)
                {
                    // Spawned by the authority with transmit on, so other peers see it without
                    // spawning their own.
                    EffectManager.SimpleMuzzleFlash(readyEffectPrefab, base.gameObject, "TailTip", true);
                }
            }
            // Releasing the key on the authority returns to main, and the stab then happens in
            // OnExit.
            if (base.isAuthority && !IsKeyDownAuthority())
            {
                outer.SetNextStateToMain();
            }
        }

        // Stab locked in on release — even a click; outright destruction of the
        // state machine forfeits instead.
        public override void OnExit()
        {
            // Any ordinary exit stabs, including a higher-priority interrupt; only a state machine
            // being torn down skips it.
            if (!outer.destroying)
            {
                Stab();
            }
            // Keeps aim mode for half a second after release so the model still faces the aim
            // during the lunge.
            StartAimMode(0.5f);
            if (animator)
            {
                animator.SetBool("stabPrep", false);
                animator.SetBool("inCombat", false);
            }
            base.OnExit();
        }

        private void Stab()
        {
            if (hasStabbed)
            {
                return;
            }
            hasStabbed = true;

            if (animator)
            {
                animator.SetBool("stabPrep", false); // the prep wind-back gives way to the lunge
            }
            // Animation and sound run on every peer that exits this state; only the authority goes
            // on to deal damage.
            PlayAnimation("Tail, Override", "Stab");
            Util.PlaySound("Play_stab_LXeno", base.gameObject);
            if (!base.isAuthority)
            {
                return;
            }
            EffectManager.SimpleMuzzleFlash(swingEffectPrefab, base.gameObject, hitboxName, true);

            var hitBoxGroup = XenoUtil.FindHitBoxGroup(GetModelTransform(), hitboxName);
            // Without the named hit box group the swing still plays but no attack is made.
            if (!hitBoxGroup)
            {
                return;
            }
            // Damage runs from 3x damageStat on a tap to 10x at full charge, e.g. 6.5x at half
            // charge, before the ambush multiplier; every hit also stuns for a second.
            var attack = new OverlapAttack
            {
                attacker = base.gameObject,
                inflictor = base.gameObject,
                teamIndex = GetTeam(),
                damage = Mathf.Lerp(3f, 10f, ChargeFraction) * damageStat * XenoUtil.AmbushMultiplier(base.gameObject),
                damageType = DamageType.Stun1s,
                procCoefficient = 1f,
                hitEffectPrefab = hitEffectPrefab,
                forceVector = Vector3.zero,
                pushAwayForce = pushForce,
                hitBoxGroup = hitBoxGroup,
                isCrit = RollCrit(),
                impactSound = impactSound
                    ? impactSound.index
                    : NetworkSoundEventIndex.Invalid
            };
            // The damage source is set on the attack's damage type after the initializer, keeping
            // the Stun1s flag.
            attack.damageType.damageSource = DamageSource.Secondary;
            // Fired once, so the stab hits whatever overlaps the hit box on this single tick.
            attack.Fire();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // The tail sweep: a wide arc that hits everything in the sweep hitbox and knocks
    // it up and away, with Mercenary's whirlwind sound and swing effect.
    public class TailSweepState : BaseSkillState
    {
        /// <summary>
        /// Name of the hit box group the sweep looks up on the model.
        /// </summary>
        public const string HitboxName = "TailSweepHitBox";

        /// <summary>
        /// 0.9 s at 1 attack speed, 0.45 s at 2.
        /// </summary>
        private float duration;
        /// <summary>
        /// Keeps the strike to one per state.
        /// </summary>
        private bool hasSwept;
        private Animator animator;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = 0.9f / base.attackSpeedStat;
            animator = GetModelAnimator();
            if (animator)
            {
                animator.SetBool("inCombat", true);
            }
            XenoUtil.DropFromWall(base.gameObject, base.isAuthority);
            // Aim mode lasts half a second past the sweep's end.
            StartAimMode(duration + 0.5f);

            // Tail whip: a one-shot pitch snap that lets the spine spring back.
            var motion = GetModelTransform()
                ? GetModelTransform().GetComponent<XenoSecondaryMotion>()
                : null;
            if (motion)
            {
                // The whip animation is scaled to the same duration as the state.
                motion.PlaySweep(duration);
            }
            Util.PlaySound("Play_Hiss1_LXeno", base.gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            XenoUtil.AimHitboxes(base.characterBody, GetAimRay(), FindModelChild("HitboxAim"));
            // Strikes at 55% of the duration, e.g. 0.495 s at 1 attack speed.
            if (!hasSwept && base.fixedAge >= duration * 0.55f)
            {
                Sweep();
            }
            if (base.isAuthority && base.fixedAge >= duration)
            {
                outer.SetNextStateToMain();
            }
        }

        private void Sweep()
        {
            hasSwept = true;
            // The sweep direction is the aim flattened to horizontal, falling back to the
            // character's facing when the aim is nearly straight up or down.
            var dir = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up);
            if (dir.sqrMagnitude < 0.01f)
            {
                dir = base.characterDirection ? base.characterDirection.forward : transform.forward;
            }
            dir.Normalize();

            Util.PlaySound("Play_stab_LXeno", base.gameObject); // the shared tail snap
            XenoUtil.PlaySound(WhirlwindBase.attackSoundString, base.gameObject);
            if (WhirlwindBase.swingEffectPrefab)
            {
                // Spawned locally with transmit off, since every peer runs Sweep and spawns its
                // own copy.
                EffectManager.SpawnEffect(WhirlwindBase.swingEffectPrefab, new EffectData
                {
                    origin = base.characterBody.corePosition,
                    rotation = Util.QuaternionSafeLookRotation(dir),
                    scale = 1.5f
                }, false);
            }
            // Damage and projectiles are created by the authority only.
            if (!base.isAuthority)
            {
                return;
            }

            float ambush = XenoUtil.AmbushMultiplier(base.gameObject);
            var hitBoxGroup = XenoUtil.FindHitBoxGroup(GetModelTransform(), HitboxName);
            if (hitBoxGroup)
            {
                // 4x damageStat, with an upward force of 600 and a strong push away so targets are
                // knocked up and back.
                var attack = new OverlapAttack
                {
                    attacker = base.gameObject,
                    inflictor = base.gameObject,
                    teamIndex = GetTeam(),
                    damage = 4.0f * damageStat * ambush,
                    procCoefficient = 1f,
                    hitEffectPrefab = XenomorphContent.TailHitEffectPrefab,
                    forceVector = Vector3.up * 600f,
                    pushAwayForce = 2500f,
                    hitBoxGroup = hitBoxGroup,
                    isCrit = RollCrit(),
                    impactSound = XenomorphContent.TailStabImpactSound
                        ? XenomorphContent.TailStabImpactSound.index
                        : NetworkSoundEventIndex.Invalid
                };
                attack.damageType.damageSource = DamageSource.Secondary;
                attack.Fire();
            }

            // Acid blood: while leaking acid, the sweep flings a fan of acid drops
            // ahead at half damage.
            var acidPrefab = XenomorphContent.AcidBloodPrefab;
            // Acid drops need both the projectile prefab and the body currently leaking acid.
            if (acidPrefab && XenoUtil.IsLeakingAcid(base.characterBody))
            {
                // Seven drops.
                int drops = Mathf.Max(2, 7);
                var origin = base.characterBody.corePosition + dir * 1.5f + Vector3.up * 0.5f;
                for (int i = 0; i < drops; i++)
                {
                    // Spreads the drops evenly from -30 to 30 degrees around the sweep direction:
                    // with seven drops they land at -30, -20, ..., 30.
                    var shot = Quaternion.AngleAxis(Mathf.Lerp(-30f, 30f, i / (drops - 1f)),
                            Vector3.up) * dir;
                    // Adding 0.75 up to a unit horizontal vector tilts each drop about 37 degrees
                    // upward.
                    shot = (shot + Vector3.up * 0.75f).normalized;
                    // Each drop carries half of damageStat times ambush, force 50, weak-point
                    // damage color, no target and a speed override of 35.
                    ProjectileManager.instance.FireProjectile(acidPrefab, origin,
                        Util.QuaternionSafeLookRotation(shot), base.gameObject,
                        damageStat * 0.5f * ambush, 50.0f, RollCrit(), DamageColorIndex.WeakPoint, null, 35f);
                }
            }
        }

        public override void OnExit()
        {
            if (animator)
            {
                animator.SetBool("inCombat", false);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
