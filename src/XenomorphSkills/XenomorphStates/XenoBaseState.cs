/*
 * Two character-main states share the acid-spill tick. The ground state feeds the animator's
 * sprint, combat and aim-blend values, and the climb state holds the body against the nearest
 * surface. On entry the climb state turns off rigidbody gravity, adds a channeled anti-gravity
 * count, stops the model locator placing the model and adds a camera override; OnExit undoes each
 * of these. Each tick it re-probes for a surface. On the authority it turns move input into a
 * velocity along the aim, plus a pull or push that keeps the body 1 to 2 units from the wall. It
 * leaves for the leap state on Utility, or for main on jump, ground contact or a lost surface.
 */
using EntityStates;
using RoR2;
using UnityEngine;

namespace XenomorphSkills.XenomorphStates
{
    // Main state: drives the locomotion and aim animator values and ticks the acid spill.
    public class XenoBaseState : GenericCharacterMain
    {
        /// <summary>
        /// Projectile spawned by XenoUtil.TickAcidSpill while the body spills acid.
        /// </summary>
        [SerializeField] public GameObject acidBloodPrefab;

        /// <summary>
        /// Passed by ref, so the spill timing lives in this state instance and restarts when the
        /// state is re-entered.
        /// </summary>
        private float acidTimer;
        private Animator animator;

        public override void OnEnter()
        {
            base.OnEnter();
            animator = GetModelAnimator();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (animator)
            {
                // Target -1 while sprinting, 0 otherwise, damped over 0.2 s so the blend eases
                // between gaits.
                animator.SetFloat("sprintValue", base.characterBody.isSprinting ? -1 : 0, 0.2f, Time.fixedDeltaTime);
                // In combat unless the body is both out of combat and out of danger.
                animator.SetBool("inCombat", !base.characterBody.outOfCombat || !base.characterBody.outOfDanger);
                // Yaw signed against the body's facing, mapped over the aim clip's -90..90
                // range; pitch mapped from the aim's vertical component.
                var aim = GetAimRay();
                float yaw = Vector3.SignedAngle(base.characterDirection.forward, Vector3.ProjectOnPlane(aim.direction, Vector3.up), Vector3.up);
                yaw = Mathf.Clamp(yaw, -90f, 90f);
                // A yaw of 45 degrees maps to 0.75; anything beyond 90 degrees either way is
                // clamped to the ends.
                animator.SetFloat("aimYawCycle", (yaw + 90f) / 180f);
                // Aim y from -1 to 1 maps to 0 to 1: level aim gives 0.5 and straight up gives 1.
                animator.SetFloat("aimPitchCycle", (aim.direction.y + 1f) / 2f);
            }
            // Runs on every peer, with the authority flag passed through.
            XenoUtil.TickAcidSpill(base.characterBody, base.isAuthority, acidBloodPrefab, ref acidTimer);
        }
    }

    public class XenoClawBaseState : BaseState
    {
    }

    // Wall climbing: sticks the body to the nearest surface with anti-gravity and
    // crawls along it following the aim, holding a set distance from the wall.
    // Utility pounces off, and jumping, landing or losing the wall lets go.
    public class XenoClimbState : GenericCharacterMain
    {
        [SerializeField] public GameObject acidBloodPrefab;
        [SerializeField] public CharacterCameraParams cameraParams;

        /// <summary>
        /// Distance along the surface normal at which the body is placed from the found wall point
        /// on entry.
        /// </summary>
        private const float surfaceOffset = 0.898f;
        private const float surfaceSearchDistance = 10f;
        /// <summary>
        /// Serves both as the minimum distance passed to FindNearestSurface and as the inner edge
        /// of the band the body is held in.
        /// </summary>
        private const float minWallDistance = 1f;
        /// <summary>
        /// Outer edge of that band; beyond it the body is pulled back in.
        /// </summary>
        private const float maxWallDistance = 2f;
        private const float climbSpeedMultiplier = 1.1f;

        /// <summary>
        /// Handle to the camera override added on entry; OnExit removes it and resets it to
        /// default.
        /// </summary>
        private CameraTargetParams.CameraParamsOverrideHandle cameraHandle;
        private CapsuleCollider capsule;
        private Animator animator;
        private Transform modelTransform;
        private Transform modelBase;
        /// <summary>
        /// Last tick's surface point and rotation, blended with the current ones to smooth the
        /// model's placement.
        /// </summary>
        private Vector3 lastModelPos;
        private Quaternion lastModelRot;
        /// <summary>
        /// Root position from the last tick, used to estimate velocity on peers without authority.
        /// </summary>
        private Vector3 lastRootPos;
        private float acidTimer;
        /// <summary>
        /// True while this state holds one anti-gravity count, so enable and disable only ever
        /// change the count by one each.
        /// </summary>
        private bool gravityDisabled;
        /// <summary>
        /// Stays false until Utility has been seen up at least once in this state.
        /// </summary>
        private bool utilityReleased;

        private EntityStateMachine stealthMachine;

        /// <summary>
        /// Grounded exits are ignored while the "Stealth" machine is in XenoStealthState; false
        /// when no such machine exists.
        /// </summary>
        private bool IsStealthed => stealthMachine
                                    && stealthMachine.state is XenoStealthState;

        /// <summary>
        /// Probes from mid-capsule height above the feet, or 1 unit up when there is no capsule.
        /// </summary>
        private Vector3 SurfaceProbeOrigin => base.characterBody.footPosition
                                              + Vector3.up * (capsule ? capsule.height * 0.5f : 1f);

        public override void OnEnter()
        {
            base.OnEnter();
            capsule = base.GetComponent<CapsuleCollider>();
            stealthMachine = EntityStateMachine.FindByCustomName(base.gameObject, "Stealth");
            animator = GetModelAnimator();
            modelTransform = base.modelLocator ? base.modelLocator.modelTransform : null;
            // The model base is the root's first child, or the root itself when it has none; its
            // rotation seeds the model's surface-aligned rotation.
            modelBase = (base.transform.childCount > 0) ? base.transform.GetChild(0) : base.transform;
            lastRootPos = base.transform.position;

            if (animator)
            {
                animator.SetBool("crawl", true);
            }

            PlayAnimation("Pounce, Override", "PounceLand");
            if (base.rigidbody)
            {
                base.rigidbody.useGravity = false;
            }
            // The state places the model itself while on the wall.
            if (base.modelLocator)
            {
                base.modelLocator.autoUpdateModelTransform = false;
            }

            SetAntiGravity(true);
            // No sprint on the wall.
            base.characterBody.isSprinting = false;

            // The probe runs on every peer, but only the authority moves the body.
            bool surfaceFound = XenoUtil.FindNearestSurface(SurfaceProbeOrigin, surfaceSearchDistance, out var wallPoint, out var normal, minWallDistance);
            if (base.isAuthority)
            {
                if (base.characterMotor)
                {
                    base.characterMotor.velocity = Vector3.zero;
                }
                // The state's whole point is being on a surface: a miss unwinds to the
                // main state.
                if (!surfaceFound)
                {
                    // A miss leaves before the model and camera setup; OnExit still restores
                    // gravity and model placement.
                    outer.SetNextStateToMain();
                    return;
                }
                // Snap the body out from the wall point along its normal.
                base.characterMotor.Motor.SetPosition(wallPoint + normal * surfaceOffset);
            }

            // Carry the wall normal onto the model's up axis.
            var modelRotation = Quaternion.FromToRotation(Vector3.up, normal) * modelBase.rotation;
            // The model goes on the wall point itself, not the offset body position.
            lastModelPos = surfaceFound ? wallPoint : modelBase.position;
            lastModelRot = modelRotation;
            if (modelTransform)
            {
                modelTransform.SetPositionAndRotation(lastModelPos, modelRotation);
            }

            // Added at most once; isValid keeps a second override from stacking.
            if (cameraParams && base.cameraTargetParams && !cameraHandle.isValid)
            {
                cameraHandle = base.cameraTargetParams.AddParamsOverride(
                    new CameraTargetParams.CameraParamsOverrideRequest
                    {
                        cameraParamsData = cameraParams.data,
                        priority = 1.0f
                    }, 1.0f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // No sprint on the wall.
            base.characterBody.isSprinting = false;

            // Re-probes every tick, so the wall used can change as the body crawls.
            bool surfaceFound = XenoUtil.FindNearestSurface(SurfaceProbeOrigin, surfaceSearchDistance, out var surfacePoint, out var surfaceNormal, minWallDistance);

            var climbVelocity = Vector3.zero;
            if (base.isAuthority && base.characterMotor)
            {
                // Any move input starts a crawl, but its direction comes from the aim rather than
                // the stick.
                if (base.inputBank.rawMoveData.sqrMagnitude > 0.0001f)
                {
                    // Crawl along the aim, flattened onto the surface when it faces up.
                    var climbDirection = base.GetAimRay().direction;
                    // A normal with y above 0.7 (under about 46 degrees from up) counts as
                    // floor-like and the crawl is flattened onto it; on steeper walls the raw aim
                    // is kept so the body can climb.
                    if (surfaceFound && surfaceNormal.y > 0.7f)
                    {
                        var alongWall = Vector3.ProjectOnPlane(climbDirection, surfaceNormal);
                        if (alongWall.sqrMagnitude > 0.0001f)
                        {
                            climbDirection = alongWall.normalized;
                        }
                    }
                    climbVelocity = climbDirection * base.characterBody.moveSpeed * climbSpeedMultiplier;
                }
                if (surfaceFound)
                {
                    // Pulled back in when too far off the wall, pushed out when too close.
                    var toWall = surfacePoint - base.transform.position;
                    // The 0.1 floor limits the push-out term to at most 10.
                    float wallDistance = Mathf.Max(toWall.magnitude, 0.1f);
                    if (wallDistance > maxWallDistance)
                    {
                        // The pull grows with the square of the distance: at 3 units it adds 9
                        // toward the wall.
                        climbVelocity += toWall.normalized * wallDistance * wallDistance;
                    }
                    else if (wallDistance < minWallDistance)
                    {
                        // The push grows as the body gets closer: at 0.5 units it adds 2 away from
                        // the wall.
                        climbVelocity -= toWall.normalized / wallDistance;
                    }
                }
                // The same velocity drives the motor, its move direction and the facing.
                base.characterMotor.velocity = climbVelocity;
                base.characterMotor.moveDirection = climbVelocity;
                base.characterDirection.moveVector = climbVelocity;
            }
            else
            {
                // Peers without authority estimate velocity from how far the root moved since last
                // tick, for animation and facing.
                climbVelocity = (base.transform.position - lastRootPos) / Time.fixedDeltaTime;
            }
            lastRootPos = base.transform.position;

            if (modelTransform && surfaceFound)
            {
                var surfaceRotation = Quaternion.FromToRotation(Vector3.up, surfaceNormal) * modelBase.rotation;
                // Model position and rotation are set halfway between this tick's surface and the
                // last one to smooth out probe jumps.
                modelTransform.position = Vector3.Lerp(surfacePoint, lastModelPos, 0.5f);
                modelTransform.rotation = Quaternion.Lerp(surfaceRotation, lastModelRot, 0.5f);
                if (climbVelocity.sqrMagnitude > 0.01f)
                {
                    // Turns the model to face its motion while keeping its surface-aligned up.
                    modelTransform.LookAt(modelTransform.position + climbVelocity, modelTransform.up);
                }
                lastModelPos = surfacePoint;
                lastModelRot = surfaceRotation;
            }

            if (animator)
            {
                // Moving means faster than 0.5 units per second (squared speed above 0.25).
                animator.SetBool("isMoving", climbVelocity.sqrMagnitude > 0.25f);
            }
            // Acid spill keeps ticking while on the wall, on every peer.
            XenoUtil.TickAcidSpill(base.characterBody, base.isAuthority, acidBloodPrefab, ref acidTimer);

            // Leaving the wall is decided by the authority only.
            if (!base.isAuthority)
            {
                return;
            }

            // The press that started the climb has to be released before Utility pounces.
            if (!base.inputBank.skill3.down)
            {
                utilityReleased = true;
            }
            // The pounce also waits 0.4 s into the climb.
            if (HasPounce && utilityReleased && base.inputBank.skill3.down
                && base.fixedAge >= 0.4f)
            {
                // Created through the entity state catalog so its configured field values apply
                // before fromClimb is set.
                var leap = (XenoLeapState)EntityStateCatalog.InstantiateState(typeof(XenoLeapState));
                leap.fromClimb = true;
                outer.SetNextState(leap);
                return;
            }
            // Leaves on jump, on grounding while not stealthed, or when no surface is found.
            if (base.inputBank.jump.down || base.isGrounded && !IsStealthed || !surfaceFound)
            {
                outer.SetNextStateToMain();
            }
        }

        /// <summary>
        /// Blocking the Utility skill here leaves the press for FixedUpdate, which turns it into
        /// the pounce.
        /// </summary>
        public override bool CanExecuteSkill(GenericSkill skillSlot)
        {
            // While on the wall, Utility pounces off instead of firing its skill.
            if (HasPounce
                && skillSlot == base.skillLocator.utility)
            {
                return false;
            }
            return base.CanExecuteSkill(skillSlot);
        }

        private bool HasPounce
        {
            get
            {
                var utility = base.skillLocator ? base.skillLocator.utility : null;
                // The pounce applies only when the Utility skill's activation state is
                // XenoLeapState.
                return utility && utility.skillDef
                    && utility.skillDef.activationState.stateType == typeof(XenoLeapState);
            }
        }

        public override void OnExit()
        {
            if (animator)
            {
                animator.SetBool("crawl", false);
            }
            if (base.rigidbody)
            {
                base.rigidbody.useGravity = true;
            }
            if (base.modelLocator)
            {
                base.modelLocator.autoUpdateModelTransform = true;
            }
            SetAntiGravity(false);
            if (cameraHandle.isValid)
            {
                // Removed over the same one-second blend used to add it; resetting the handle
                // makes isValid false again.
                base.cameraTargetParams.RemoveParamsOverride(cameraHandle, 1.0f);
                cameraHandle = default;
            }
            base.OnExit();
        }

        // Count-based: only changes the count when the state actually toggles, so a
        // double enter or exit can't unbalance it.
        private void SetAntiGravity(bool enable)
        {
            // Without a gravity provider nothing changes, including the flag, so a later disable
            // is also a no-op.
            if (enable == gravityDisabled)
            {
                return;
            }
            var provider = base.gameObject.GetComponent<ICharacterGravityParameterProvider>();
            if (provider == null)
            {
                return;
            }
            var parameters = provider.gravityParameters;
            parameters.channeledAntiGravityGranterCount += enable ? 1 : -1;
            provider.gravityParameters = parameters;
            gravityDisabled = enable;
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            // Lower than the skill states' PrioritySkill, so those skills can interrupt climbing.
            return InterruptPriority.Skill;
        }
    }
}
