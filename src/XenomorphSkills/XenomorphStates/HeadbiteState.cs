/*
 * A single-bite skill state that follows the swipe state's pattern. Timings scale with attack
 * speed, the bite lands at 15% of the duration, and the state exits to main at the end. The bite
 * is a special-source OverlapAttack for 12 × damageStat × the ambush multiplier, tagged with the
 * modded Headbite damage type. A hit starts a hit-stop that freezes velocity and animation and
 * pauses the stopwatch.
 */
using Xenomorph;
using EntityStates;
using BepInEx;
using BepInEx.Configuration;
using R2API;
using RoR2;
using RoR2.Audio;
using RoR2.Projectile;
using System.Linq.Expressions;
using System.Runtime.Serialization.Formatters;
using System.Security;
using System.Security.Permissions;
using Unity;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.Networking;
using static RoR2.TemporaryOverlayInstance;

namespace XenomorphSkills.XenomorphStates
{
    public class HeadbiteState : BaseSkillState
    {
        [SerializeField]
        public NetworkSoundEventDef impactSound;
        [SerializeField]
        public GameObject biteEffectPrefab;
        [SerializeField]
        public GameObject hitEffectPrefab;
        [SerializeField]
        public BuffDef headbiteBuff;

        private const string hitboxName = "HeadbiteHitbox";
        private const string biteSound = "Play_bites_LXeno";
        private const string playbackParam = "Bite.playbackRate";
        private const float baseDuration = 0.50f;
        /// <summary>
        /// Fraction of duration at which the bite lands. At attackSpeedStat 1, duration is 0.5 s
        /// and the bite comes at 0.075 s.
        /// </summary>
        private const float attackStartFraction = 0.15f;
        private const float pushForce = 300f;
        private const float hitStopDuration = 0.05f;
        private float duration;
        private float stopwatch;
        private bool hasBitten;
        private Animator animator;

        private bool inHitPause;
        private float hitPauseTimer;
        private BaseState.HitStopCachedState hitStopCachedState;
        private Vector3 storedVelocity;

        public override void OnEnter()
        {
            base.OnEnter();
            duration = HeadbiteState.baseDuration / attackSpeedStat;
            animator = GetModelAnimator();

            StartAimMode(0.5f + duration, false);
            if (animator) animator.SetBool("inCombat", true);

            PlayAnimation("Headbite, Override", "Headbite", playbackParam, duration, 0.0f);
            XenoUtil.DropFromWall(gameObject, isAuthority);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            XenoUtil.AimHitboxes(characterBody, GetAimRay(), FindModelChild("HitboxAim"));
            // Counts down on every tick but is only read while inHitPause and is reset when a
            // pause starts.
            hitPauseTimer -= Time.fixedDeltaTime;
            if (inHitPause && hitPauseTimer <= 0.0f)
            {
                // The cached hit-stop state is restored before the stored velocity is put back.
                ConsumeHitStopCachedState(hitStopCachedState, characterMotor, animator);
                inHitPause = false;
                if (characterMotor) characterMotor.velocity = storedVelocity;
            }
            // While paused, velocity and bite playback stay at zero and the stopwatch is held.
            if (inHitPause)
            {
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                if (animator) animator.SetFloat(HeadbiteState.playbackParam, 0.0f);
                return;
            }
            stopwatch += Time.fixedDeltaTime;

            // Both clients and authority reach Bite; hasBitten keeps it to one call per state.
            if (!hasBitten && stopwatch >= HeadbiteState.attackStartFraction * duration) Bite();
            if (isAuthority && stopwatch >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (animator) animator.SetBool("inCombat", false);
            base.OnExit();
        }

        private void Bite()
        {
            // Set before the authority check so that non-authority clients also stop calling Bite.
            hasBitten = true;
            Util.PlayAttackSpeedSound(HeadbiteState.biteSound, gameObject, attackSpeedStat);
            if (!isAuthority) return;

            EffectManager.SimpleMuzzleFlash(biteEffectPrefab, gameObject, HeadbiteState.hitboxName, true);

            // Looked up at bite time rather than cached. If no group is found the bite does no
            // damage, but the sound and effect have already played.
            HitBoxGroup bitebox = XenoUtil.FindHitBoxGroup(GetModelTransform(), HeadbiteState.hitboxName);
            if (!bitebox) return;

            OverlapAttack attack = new OverlapAttack()
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                damage = 12f * damageStat * XenoUtil.AmbushMultiplier(gameObject),
                damageType = DamageType.Generic,
                procCoefficient = 1f,
                hitEffectPrefab = hitEffectPrefab,
                forceVector = Vector3.zero,
                pushAwayForce = pushForce,
                hitBoxGroup = bitebox,
                isCrit = RollCrit()
            };
            attack.impactSound = impactSound ? impactSound.index : NetworkSoundEventIndex.Invalid;
            attack.damageType.damageSource = DamageSource.Special;
            // Tags the attack with the modded Headbite damage type so handlers of that type can
            // react to hits.
            DamageAPI.AddModdedDamageType(attack, Xenomorph.XenomorphDamageTypes.Headbite);

            // Fire always runs. The hit-stop of 0.05 / attackSpeedStat s starts only on a hit and
            // only if no pause is running. Unlike the swipe, the bite adds no hop.
            if (attack.Fire() && !inHitPause)
            {
                storedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
                hitStopCachedState = CreateHitStopCachedState(characterMotor, animator, HeadbiteState.playbackParam);
                hitPauseTimer = HeadbiteState.hitStopDuration / attackSpeedStat;
                inHitPause = true;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
