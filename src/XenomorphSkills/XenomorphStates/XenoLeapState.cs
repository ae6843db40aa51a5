/*
 * On the authority, OnEnter launches the body, rolls crit once and subscribes to movement hits.
 * Each fixed tick, a movement hit or a solid or enemy overlap near the head sets a flag. Once
 * minimumDuration has passed, the flag or a fresh landing fires the blast, and a surface search
 * then picks the main state or the climb. OnExit unsubscribes, restores air control and fires the
 * landing trigger, and fromClimb is sent over the network so that remote copies play the right
 * clip.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using UnityEngine.Networking;

namespace XenomorphSkills.XenomorphStates
{
    //  A leap along the aim direction that explodes on touchdown and then either returns to the
    //  main state (floor) or clings on (wall).
    public class XenoLeapState : GenericCharacterMain
    {
        /// <summary>
        /// Contacts before this time only set the flag, which stays set until the blast can fire.
        /// </summary>
        public static float minimumDuration = 0.5f;

        public static float airControl = 0.1f;
        public static float aimVelocity = 5f;
        public static float upwardVelocity = 3f;
        public static float forwardVelocity = 1f;
        /// <summary>
        /// The lowest y allowed for the aim before it is renormalised, so aiming downward still
        /// leaps slightly upward.
        /// </summary>
        public static float minimumY = 0.05f;

        //  Below this the land is a floor (normal pounce); above, it's a wall (hold on).
        public static float floorAngle = 30f;

        public bool fromClimb;

        [SerializeField]
        public float blastForce = 1f;

        [SerializeField]
        public UnityEngine.Vector3 blastBonusForce = UnityEngine.Vector3.zero;

        [SerializeField]
        public GameObject blastImpactEffectPrefab;

        [SerializeField]
        public GameObject blastEffectPrefab;

        //  One spawn per half-second, not per physics step.
        [SerializeField]
        public GameObject acidBloodPrefab;

        /// <summary>
        /// Restored in OnExit on every instance.
        /// </summary>
        private float previousAirControl;

        /// <summary>
        /// Rolled once at launch and reused by the blast.
        /// </summary>
        private bool isCritAuthority;

        private bool detonateNextFrame;

        private float acidTimer;

        private CapsuleCollider capsule;

        public override void OnEnter()
        {
            base.OnEnter();
            capsule = GetComponent<CapsuleCollider>();
            this.previousAirControl = this.characterMotor.airControl;
            this.characterMotor.airControl = XenoLeapState.airControl;
            Vector3 aimDirection = base.GetAimRay().direction;

            if (base.isAuthority)
            {
                base.characterBody.isSprinting = true;
                aimDirection.y = Mathf.Max(aimDirection.y, XenoLeapState.minimumY);
                // With moveSpeedStat 7, this term is 35 u/s along the aim; the upward term adds 3
                // and the flat forward term adds 1.
                Vector3 aimTerm = aimDirection.normalized * XenoLeapState.aimVelocity * this.moveSpeedStat;
                Vector3 upwardTerm = Vector3.up * XenoLeapState.upwardVelocity;
                // Aiming straight up leaves no horizontal part, and normalizing the zero vector
                // gives zero, so this term drops out.
                Vector3 forwardTerm = new Vector3(aimDirection.x, 0f, aimDirection.z).normalized * XenoLeapState.forwardVelocity;
                // Keeps the motor from snapping back to the ground on the first tick.
                this.characterMotor.Motor.ForceUnground(0.1f);
                this.characterMotor.velocity = aimTerm + upwardTerm + forwardTerm;
                isCritAuthority = RollCrit();
                this.characterMotor.onMovementHit += OnMovementHit;
            }

            this.PlayAnimation("Pounce, Override", this.fromClimb ? "Pounce" : "Jump");
            Util.PlaySound("Play_pounce_LXeno", base.gameObject);

            // Faces the body along the leap; the y clamp above was applied only on the authority.
            base.characterDirection.moveVector = aimDirection;
        }

        private void OnMovementHit(ref CharacterMotor.MovementHitInfo movementHitInfo)
        {
            // Only sets the flag; the blast waits for the timing check in FixedUpdate.
            this.detonateNextFrame = true;
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Called on every instance, but the helper returns unless this is the authority.
            XenoUtil.TickAcidSpill(base.characterBody, base.isAuthority, acidBloodPrefab, ref acidTimer);

            if (!base.isAuthority || !characterMotor)
            {
                return;
            }

            //  Anything solid or an enemy around head height sets off the blast.
            if (!detonateNextFrame && capsule)
            {
                // The probe sits one capsule height along up from the transform, with twice the
                // capsule radius.
                Vector3 headCentre = transform.position + transform.up * capsule.height;
                float headRadius = capsule.radius * 2f;
                if (Physics.CheckSphere(headCentre, headRadius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                    || Physics.CheckSphere(headCentre, headRadius, LayerIndex.enemyBody.mask, QueryTriggerInteraction.Ignore))
                {
                    this.detonateNextFrame = true;
                }
            }

            // Steering from input is limited by the low airControl set on entry.
            this.characterMotor.moveDirection = base.inputBank.moveVector;

            // A landing counts only on the tick the motor becomes stably grounded.
            bool justLanded = this.characterMotor.Motor.GroundingStatus.IsStableOnGround && !this.characterMotor.Motor.LastGroundingStatus.IsStableOnGround;
            if (base.fixedAge >= XenoLeapState.minimumDuration && (detonateNextFrame || justLanded))
            {
                DetonateAuthority();

                //  Wall, not floor: hold on.
                UnityEngine.Vector3 point;
                UnityEngine.Vector3 normal;
                // Probes from mid-capsule within 10 units. No surface, or one less than 30 degrees
                // from up, means a floor and the main state; a wall with a horizontal normal, at
                // 90 degrees, leads into the climb.
                if (!XenoUtil.FindNearestSurface(base.characterBody.footPosition + transform.up * (capsule ? capsule.height * 0.5f : 1f), 10f, out point, out normal) || Vector3.Angle(normal, Vector3.up) < XenoLeapState.floorAngle)
                {
                    outer.SetNextStateToMain();
                    return;
                }
                outer.SetNextState(EntityStateCatalog.InstantiateState(typeof(XenoClimbState)));
            }
        }

        private BlastAttack.Result DetonateAuthority()
        {
            Vector3 footPosition = base.characterBody.footPosition;

            if (blastEffectPrefab)
            {
                EffectManager.SpawnEffect(blastEffectPrefab, new EffectData
                {
                    origin = footPosition,
                    scale = 6f
                }, true);
            }

            // Five times damage over a 6-unit radius with no falloff, the same size as the effect
            // scale.
            BlastAttack blastAttack = new BlastAttack
            {
                attacker = base.gameObject,
                baseDamage = this.damageStat * 5f,
                baseForce = this.blastForce,
                bonusForce = this.blastBonusForce,
                crit = isCritAuthority,
                damageType = DamageType.Generic,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                radius = 6f,
                position = footPosition,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
                impactEffect = EffectCatalog.FindEffectIndexFromPrefab(blastImpactEffectPrefab),
                teamIndex = base.teamComponent.teamIndex
            };
            // Tags the hit as utility-skill damage.
            blastAttack.damageType.damageSource = DamageSource.Utility;
            return blastAttack.Fire();
        }

        public override void OnExit()
        {
            if (base.isAuthority)
            {
                // Mirrors the subscription, which was made only on the authority.
                this.characterMotor.onMovementHit -= OnMovementHit;
                base.characterBody.isSprinting = false;
            }
            characterMotor.airControl = this.previousAirControl;
            Animator animator = GetModelAnimator();
            if (animator)
            {
                // Fires on every exit, including when the leap is interrupted.
                animator.SetTrigger("pouncelanded");
            }
            base.OnExit();
        }

        public override void OnSerialize(NetworkWriter writer)
        {
            base.OnSerialize(writer);
            // The order of writes must match OnDeserialize; remote copies use this to choose
            // Pounce or Jump.
            writer.Write(this.fromClimb);
        }

        public override void OnDeserialize(NetworkReader reader)
        {
            base.OnDeserialize(reader);
            this.fromClimb = reader.ReadBoolean();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Death;
        }
    }
}
