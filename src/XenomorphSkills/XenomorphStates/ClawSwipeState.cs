/*
 * A two-swipe melee skill state. On entry it scales its timings by attack speed, starts the swipe
 * animation and drops the character from a wall. Each fixed tick it re-aims the hitboxes and then
 * advances a stopwatch that fires the right swipe, then the left swipe, then returns to the main
 * state. Every client hears the first swipe's sound, but only the authority fires the
 * OverlapAttack and flings acid. A landed hit starts a short hit-stop that freezes velocity and
 * animation and pauses the stopwatch, so the later swipe and the exit are pushed back by the
 * pause.
 */
using EntityStates;
using EntityStates.VagrantMonster;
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
    public class ClawSwipeState : BaseSkillState
    {
        /// <summary>
        /// May be left unset; Swipe then uses NetworkSoundEventIndex.Invalid as the impact sound.
        /// </summary>
        [SerializeField]
        public NetworkSoundEventDef impactSound;
        [SerializeField]
        public GameObject swingEffectPrefab;
        [SerializeField]
        public GameObject swingEffectLeftPrefab;
        [SerializeField]
        public GameObject swingEffectRightPrefab;
        [SerializeField]
        public GameObject hitEffectPrefab;
        /// <summary>
        /// When unset, Swipe skips the acid fling entirely.
        /// </summary>
        [SerializeField]
        public GameObject acidBloodPrefab;

        private const string hitboxName = "ClawSwipeHitBox";
        private const string swingSound = "Play_claw_LXeno";
        private const string playbackParam = "Claws.playbackRate";
        /// <summary>
        /// Used as pushAwayForce alongside a zero forceVector, so targets are shoved away from the
        /// attacker instead of along a fixed direction.
        /// </summary>
        private const float pushForce = 300f;

        private float duration;
        private float firstSwipeTime;
        private float secondSwipeTime;
        /// <summary>
        /// Runs from 0 to 2 and records which swipes have fired. Each swipe fires once, and a
        /// single long tick that crosses both thresholds fires the right and then the left swipe.
        /// </summary>
        private int swipeCount;
        private float stopwatch;
        private Animator animator;
        private HitBoxGroup hitBoxGroup;

        private bool hasHopped;
        private const float hitStopDuration = 0.012f;
        private const float hitHopVelocity = 4f;
        private bool inHitPause;
        private float hitPauseTimer;
        private BaseState.HitStopCachedState hitStopCachedState;
        private Vector3 storedVelocity;

        public override void OnEnter()
        {
            base.OnEnter();
            // At attackSpeedStat 1 the state lasts 0.55 s with swipes at 0.15 s and 0.33 s. At 2
            // these become 0.275 s, 0.075 s and 0.165 s.
            duration = 0.55f / attackSpeedStat;
            firstSwipeTime = 0.15f / attackSpeedStat;
            secondSwipeTime = 0.33f / attackSpeedStat;

            animator = GetModelAnimator();
            hitBoxGroup = XenoUtil.FindHitBoxGroup(GetModelTransform(), ClawSwipeState.hitboxName);

            StartAimMode(0.5f + duration, false);
            if (animator) animator.SetBool("inCombat", true);

            PlayAnimation("Gesture, Override", "ClawSwipe", playbackParam, duration, 0.0f);
            XenoUtil.DropFromWall(gameObject, isAuthority);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            XenoUtil.AimHitboxes(characterBody, GetAimRay(), FindModelChild("HitboxAim"));
            // Counts down on every tick, but it is only read while inHitPause and is reset when a
            // pause begins.
            hitPauseTimer -= Time.fixedDeltaTime;
            if (inHitPause && hitPauseTimer <= 0.0f)
            {
                // The cached hit-stop state is restored before the stored velocity is put back, so
                // movement resumes where it was when the hit landed.
                ConsumeHitStopCachedState(hitStopCachedState, characterMotor, animator);
                inHitPause = false;
                if (characterMotor) characterMotor.velocity = storedVelocity;
            }
            // While paused, velocity and animator playback are forced to zero on each tick and the
            // stopwatch does not advance.
            if (inHitPause)
            {
                if (characterMotor) characterMotor.velocity = Vector3.zero;
                if (animator) animator.SetFloat(ClawSwipeState.playbackParam, 0.0f);
                return;
            }
            stopwatch += Time.fixedDeltaTime;

            if (swipeCount < 1 && stopwatch >= firstSwipeTime)
            {
                swipeCount = 1;
                Swipe(true);
            }
            if (swipeCount < 2 && stopwatch >= secondSwipeTime)
            {
                swipeCount = 2;
                Swipe(false);
            }
            // Only the authority ends the state; other clients follow its state changes.
            if (isAuthority && stopwatch >= duration) outer.SetNextStateToMain();
        }

        public override void OnExit()
        {
            if (animator) animator.SetBool("inCombat", false);
            base.OnExit();
        }

        private void Swipe(bool right)
        {
            // The sound plays before the authority check, so every client hears it, but only on
            // the right swipe.
            if (right) Util.PlayAttackSpeedSound(ClawSwipeState.swingSound, gameObject, attackSpeedStat);
            if (!isAuthority) return;

            EffectManager.SimpleMuzzleFlash(right ? swingEffectRightPrefab : swingEffectLeftPrefab, gameObject, ClawSwipeState.hitboxName, true);

            if (hitBoxGroup)
            {
                // Each swipe deals 1.4 × damageStat × the ambush multiplier, so both swipes
                // together deal 2.8 × before that multiplier.
                OverlapAttack attack = new OverlapAttack()
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    damage = 1.4f * damageStat * XenoUtil.AmbushMultiplier(gameObject),
                    damageType = DamageType.Generic | Xenomorph.LifeCycle.ClawDamageType(characterBody),
                    procCoefficient = 1f,
                    hitEffectPrefab = hitEffectPrefab,
                    forceVector = Vector3.zero,
                    pushAwayForce = pushForce,
                    hitBoxGroup = hitBoxGroup,
                    isCrit = RollCrit()
                };
                attack.impactSound = impactSound ? impactSound.index : NetworkSoundEventIndex.Invalid;
                attack.damageType.damageSource = DamageSource.Primary;
                // Fire reports whether this call hit anything; only then does the hop and hit-stop
                // logic run.
                if (attack.Fire()) OnHitEnemyAuthority();
            }

            // Acid is flung on every swipe, hit or miss, at damageStat × the ambush multiplier.
            if (acidBloodPrefab)
                Xenomorph.LifeCycle.FlingAcid(characterBody, GetAimRay(), damageStat * XenoUtil.AmbushMultiplier(gameObject), RollCrit(), acidBloodPrefab);
        }

        private void OnHitEnemyAuthority()
        {
            // The hop happens at most once per state and only while airborne. hasHopped is set
            // even when grounded, so a later airborne hit in the same state does not hop.
            if (!hasHopped)
            {
                if (characterMotor && !characterMotor.isGrounded) SmallHop(characterMotor, hitHopVelocity);
                hasHopped = true;
            }
            // A hit during an active pause does not restart it. The pause lasts 0.012 /
            // attackSpeedStat s, for example 0.006 s at attack speed 2.
            if (!inHitPause)
            {
                storedVelocity = characterMotor ? characterMotor.velocity : Vector3.zero;
                hitStopCachedState = CreateHitStopCachedState(characterMotor, animator, ClawSwipeState.playbackParam);
                hitPauseTimer = hitStopDuration / attackSpeedStat;
                inHitPause = true;
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }
}
