// Stand-in for the game's CharacterMotor and the body's other movement parts: walking toward the
// move direction, gravity (unless anti-gravity is granted), jumping, landing on the ground or on
// world boxes with a hit event; the input bank; the facing; the model locator.
using System;
using KinematicCharacterController;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Each fixed step the motor steers the flat velocity toward moveDirection times the body's
    /// move speed and adds gravity while airborne. It then moves the transform itself with a
    /// raycast against world colliders rather than through the kinematic motor's own movement, and
    /// lifts the feet onto the highest surface below. It raises onHitGroundAuthority on landing and
    /// onMovementHit on striking a wall or coming down onto a surface.
    /// </summary>
    public struct CharacterGravityParameters
    {
        public int environmentalAntiGravityGranterCount;
        public int antiGravityNeutralizerCount;
        public int channeledAntiGravityGranterCount;
        public bool CheckShouldUseGravity() => environmentalAntiGravityGranterCount <= 0 && channeledAntiGravityGranterCount <= 0 || antiGravityNeutralizerCount > 0;
    }

    public interface ICharacterGravityParameterProvider
    {
        CharacterGravityParameters gravityParameters { get; set; }
    }

    public class CharacterMotor : MonoBehaviour, ICharacterGravityParameterProvider
    {
        public struct MovementHitInfo
        {
            public Vector3 velocity;
            public Collider hitCollider;
        }

        public delegate void MovementHitDelegate(ref MovementHitInfo movementHitInfo);

        public Vector3 velocity;
        public Vector3 moveDirection;
        public float airControl = 0.25f;
        public float mass = 100f;
        public bool disableAirControlUntilCollision;
        public int jumpCount;
        public CharacterGravityParameters gravityParameters { get; set; }
        public bool useGravity => gravityParameters.CheckShouldUseGravity();
        public event MovementHitDelegate onMovementHit;
        public event Action onHitGroundAuthority;

        public KinematicCharacterMotor Motor => GetComponent<KinematicCharacterMotor>();
        public bool isGrounded => Motor && Motor.GroundingStatus.IsStableOnGround;
        private CharacterBody body => GetComponent<CharacterBody>();

        public void Jump(float power)
        {
            if (Motor) Motor.ForceUnground(0.1f);
            velocity.y = power;
            jumpCount++;
        }

        /// <summary>
        /// alwaysApply and disableAirControlUntilCollision are ignored in this stub, and
        /// FixedUpdate never reads the field of that name. The game's motor sets that flag from the
        /// argument and uses it to cut air control until the next collision.
        /// </summary>
        public void ApplyForce(Vector3 force, bool alwaysApply = false, bool disableAirControlUntilCollision = false)
        {
            if (mass <= 0f) return;
            if (force.y > 0f && Motor) Motor.ForceUnground(0.1f);
            velocity += force / mass;
        }

        private void FixedUpdate()
        {
            var motor = Motor;
            if (!motor) return;
            float dt = Time.fixedDeltaTime;
            motor.LastGroundingStatus = motor.GroundingStatus;
            float speed = body ? body.moveSpeed : 7f;
            float accel = body ? body.acceleration : 80f;
            var target = moveDirection * speed;
            var horizontal = new Vector3(velocity.x, 0f, velocity.z);
            if (!isGrounded) accel *= airControl;
            // Knock-back faster than the walking speed is kept, slowed only by the acceleration.
            horizontal = Vector3.MoveTowards(horizontal, new Vector3(target.x, 0f, target.z), accel * dt);
            velocity = new Vector3(horizontal.x, velocity.y, horizontal.z);
            if (!useGravity) { }
            else if (!isGrounded) velocity += Physics.gravity * dt;
            else if (velocity.y < 0f) velocity.y = 0f;

            var step = velocity * dt;
            bool hit = false;
            Collider hitCollider = null;
            if (step.sqrMagnitude > 0f && Physics.Raycast(transform.position, step.normalized, out var wall, step.magnitude + motor.Radius, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && wall.collider)
            {
                // A world box in the way: stop at its face.
                transform.position = wall.point - step.normalized * motor.Radius;
                hit = true;
                hitCollider = wall.collider;
                velocity = Vector3.ProjectOnPlane(velocity, wall.normal);
            }
            else transform.position += step;

            if (motor.ungroundTimer > 0f) motor.ungroundTimer -= dt;
            float feet = transform.position.y + motor.YOffset - motor.Height * 0.5f;
            float ground = GroundHeight(transform.position, motor);
            bool grounded = motor.ungroundTimer <= 0f && feet <= ground + 0.05f && velocity.y <= 0.01f && useGravity;
            if (feet < ground)
            {
                transform.position += Vector3.up * (ground - feet);
                // Coming down onto the ground or a box top is a movement hit too.
                if (velocity.y < 0f)
                {
                    velocity.y = 0f;
                    hit = true;
                }
            }
            motor.GroundingStatus.IsStableOnGround = grounded;
            motor.GroundingStatus.FoundAnyGround = grounded;
            motor.GroundingStatus.GroundNormal = Vector3.up;
            if (grounded && !motor.LastGroundingStatus.IsStableOnGround)
            {
                jumpCount = 0;
                disableAirControlUntilCollision = false;
                onHitGroundAuthority?.Invoke();
            }
            if (hit)
            {
                var info = new MovementHitInfo { velocity = velocity, hitCollider = hitCollider };
                onMovementHit?.Invoke(ref info);
            }
        }

        // The highest world surface under the capsule: the ground plane or a box top.
        private static float GroundHeight(Vector3 position, KinematicCharacterMotor motor)
        {
            var from = position + Vector3.up * (motor.YOffset + motor.Height * 0.5f);
            // With no world surface under the capsule, the ground is taken as the plane y = 0, so
            // a body never falls below it. The game has no such plane, and bodies there can fall
            // out of the level.
            return Physics.Raycast(from, Vector3.down, out var hit, 1000f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore) && hit.point.y <= position.y + motor.YOffset ? hit.point.y : 0f;
        }
    }

    public class InputBankTest : MonoBehaviour
    {
        public struct ButtonState
        {
            public bool down;
            public bool wasDown;
            public bool justPressed => down && !wasDown;
            public void PushState(bool newState)
            {
                wasDown = down;
                down = newState;
            }
        }

        public ButtonState skill1, skill2, skill3, skill4, jump, sprint;
        public Vector3 moveVector;
        public Vector2 rawMoveData;
        private Vector3 aimDirectionValue = Vector3.forward;
        public Vector3 aimDirection { get => aimDirectionValue; set => aimDirectionValue = value.normalized; }
        public Vector3 aimOrigin => GetComponent<CharacterBody>() ? GetComponent<CharacterBody>().aimOrigin : transform.position;
        public Ray GetAimRay() => new Ray(aimOrigin, aimDirection);
    }

    public class CharacterDirection : MonoBehaviour
    {
        public Vector3 moveVector;
        public Transform targetTransform;
        public Animator modelAnimator;
        public float turnSpeed = 720f;
        public Vector3 forward
        {
            get => targetTransform ? targetTransform.forward : transform.forward;
            set
            {
                value.y = 0f;
                if (value.sqrMagnitude < 1e-6f) return;
                yaw = Mathf.Atan2(value.x, value.z) * Mathf.Rad2Deg;
                Apply();
            }
        }
        public float yaw { get; set; }

        private void Apply()
        {
            if (targetTransform) targetTransform.rotation = Quaternion.Euler(0f, yaw, 0f);
        }

        private void FixedUpdate()
        {
            var flat = new Vector3(moveVector.x, 0f, moveVector.z);
            if (flat.sqrMagnitude < 1e-6f) return;
            float wanted = Mathf.Atan2(flat.x, flat.z) * Mathf.Rad2Deg;
            yaw = Mathf.MoveTowards(yaw, yaw + Mathf.DeltaAngle(yaw, wanted), turnSpeed * Time.fixedDeltaTime);
            Apply();
        }
    }

    public class ModelLocator : MonoBehaviour
    {
        [SerializeField] private Transform _modelTransform;
        public Transform modelBaseTransform;
        public bool autoUpdateModelTransform = true;
        public bool noCorpse;
        public bool preserveModel;
        public Transform modelTransform
        {
            get => _modelTransform;
            set => _modelTransform = value;
        }

        // While the flag is on, the model follows its base each frame.
        private void LateUpdate()
        {
            if (autoUpdateModelTransform && _modelTransform && modelBaseTransform) _modelTransform.SetPositionAndRotation(modelBaseTransform.position, modelBaseTransform.rotation);
        }
    }
}
