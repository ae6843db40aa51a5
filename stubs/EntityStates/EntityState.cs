// Stand-in for the game's entity states: EntityState with its shortcuts to the body's parts,
// BaseState with the body's stats, BaseSkillState, GenericCharacterMain (moves, jumps, sprints and
// fires skills from the input bank), Idle, and the serializable state type.
using System;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;

namespace EntityStates
{
    public enum InterruptPriority { Any, Skill, PrioritySkill, Pain, Stun, Frozen, Vehicle, Death }

    // A state type as an asset stores it: by its full name, found among the loaded assemblies.
    [Serializable]
    public struct SerializableEntityStateType
    {
        private static readonly System.Collections.Generic.Dictionary<string, Type> found = new System.Collections.Generic.Dictionary<string, Type>();
        public string typeName;
        public SerializableEntityStateType(Type stateType) { typeName = stateType?.FullName; }
        public SerializableEntityStateType(string typeName) { this.typeName = typeName; }

        public Type stateType
        {
            get
            {
                if (string.IsNullOrEmpty(typeName)) return null;
                if (found.TryGetValue(typeName, out var known)) return known;
                foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
                {
                    var type = assembly.GetType(typeName);
                    if (type != null) return found[typeName] = type;
                }
                return null;
            }
            set => typeName = value?.FullName;
        }
    }

    public class EntityState
    {
        public EntityStateMachine outer;
        public float age { get; set; }
        public float fixedAge { get; set; }

        public GameObject gameObject => outer.gameObject;
        public Transform transform => outer.transform;
        // One player hosting: every state runs with authority.
        public bool isAuthority => true;
        protected CharacterBody characterBody => outer.commonComponents.characterBody;
        protected CharacterMotor characterMotor => outer.commonComponents.characterMotor;
        protected CharacterDirection characterDirection => outer.commonComponents.characterDirection;
        protected InputBankTest inputBank => outer.commonComponents.inputBank;
        protected SkillLocator skillLocator => outer.commonComponents.skillLocator;
        protected HealthComponent healthComponent => outer.commonComponents.healthComponent;
        protected ModelLocator modelLocator => outer.commonComponents.modelLocator;
        protected TeamComponent teamComponent => outer.commonComponents.teamComponent;
        protected CameraTargetParams cameraTargetParams => outer.commonComponents.cameraTargetParams;
        protected Rigidbody rigidbody => outer.commonComponents.rigidbody;

        public virtual void OnEnter() { }
        public virtual void OnExit() { }
        public virtual void FixedUpdate() => fixedAge += Time.fixedDeltaTime;
        public virtual void Update() => age += Time.deltaTime;
        public virtual InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Any;
        public virtual void OnSerialize(NetworkWriter writer) { }
        public virtual void OnDeserialize(NetworkReader reader) { }

        protected T GetComponent<T>() => gameObject.GetComponent<T>();
        protected void Destroy(UnityEngine.Object o) => UnityEngine.Object.Destroy(o);

        protected Transform GetModelTransform() => modelLocator ? modelLocator.modelTransform : null;
        protected Animator GetModelAnimator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<Animator>() : null;
        }
        protected ChildLocator GetModelChildLocator()
        {
            var model = GetModelTransform();
            return model ? model.GetComponent<ChildLocator>() : null;
        }
        protected Transform FindModelChild(string childName)
        {
            var locator = GetModelChildLocator();
            return locator ? locator.FindChild(childName) : null;
        }

        protected void PlayAnimation(string layerName, string animationStateName) => PlayOn(GetModelAnimator(), layerName, animationStateName);
        /// <summary>
        /// The game scales the playback-rate parameter so the clip fills duration; this stub sets
        /// the parameter to 1 and ignores both duration and transition.
        /// </summary>
        protected void PlayAnimation(string layerName, string animationStateName, string playbackRateParam, float duration, float transition = 0f)
        {
            var animator = GetModelAnimator();
            if (!animator) return;
            animator.SetFloat(playbackRateParam, 1f);
            PlayOn(animator, layerName, animationStateName);
        }
        /// <summary>
        /// This stub plays the state at once and ignores crossfadeDuration, where the game
        /// crossfades into it over that time.
        /// </summary>
        protected void PlayCrossfade(string layerName, string animationStateName, float crossfadeDuration) => PlayOn(GetModelAnimator(), layerName, animationStateName);
        protected void PlayCrossfade(string layerName, string animationStateName, string playbackRateParam, float duration, float crossfadeDuration) => PlayAnimation(layerName, animationStateName, playbackRateParam, duration);
        private static void PlayOn(Animator animator, string layerName, string state)
        {
            if (animator) animator.Play(state, animator.GetLayerIndex(layerName));
        }
    }

    public class BaseState : EntityState
    {
        protected float damageStat;
        protected float attackSpeedStat = 1f;
        protected float critStat;
        protected float moveSpeedStat;

        public struct HitStopCachedState
        {
            public Vector3 characterVelocity;
            public string playbackName;
            public float playbackRate;
        }

        protected bool isGrounded => characterMotor && characterMotor.isGrounded;

        public override void OnEnter()
        {
            base.OnEnter();
            if (characterBody)
            {
                damageStat = characterBody.damage;
                attackSpeedStat = characterBody.attackSpeed;
                critStat = characterBody.crit;
                moveSpeedStat = characterBody.moveSpeed;
            }
        }

        public Ray GetAimRay() => inputBank ? new Ray(inputBank.aimOrigin, inputBank.aimDirection) : new Ray(transform.position, transform.forward);

        protected void StartAimMode(float duration = 2f, bool snap = false) => StartAimMode(GetAimRay(), duration, snap);
        /// <summary>
        /// Here duration and snap are ignored and the stub only turns the body to face the aim ray,
        /// flattened onto the ground plane; the game also holds the body in aim mode for duration.
        /// </summary>
        protected void StartAimMode(Ray aimRay, float duration = 2f, bool snap = false)
        {
            if (characterDirection && aimRay.direction.sqrMagnitude > 0f) characterDirection.forward = Vector3.ProjectOnPlane(aimRay.direction, Vector3.up);
        }

        public bool RollCrit() => characterBody && characterBody.RollCrit();
        public TeamIndex GetTeam() => TeamComponent.GetObjectTeam(gameObject);

        protected void SmallHop(CharacterMotor motor, float verticalSpeed)
        {
            if (!motor) return;
            motor.Motor.ForceUnground(0.1f);
            motor.velocity = new Vector3(motor.velocity.x, Mathf.Max(motor.velocity.y, verticalSpeed), motor.velocity.z);
        }

        /// <summary>
        /// Empty in this stub, so no recoil happens; in the game it passes the recoil on to the
        /// body's camera.
        /// </summary>
        protected void AddRecoil(float verticalMin, float verticalMax, float horizontalMin, float horizontalMax) { }

        protected HitBoxGroup FindHitBoxGroup(string groupName)
        {
            var model = GetModelTransform();
            if (!model) return null;
            return Array.Find(model.GetComponentsInChildren<HitBoxGroup>(), g => g.groupName == groupName);
        }

        protected HitStopCachedState CreateHitStopCachedState(CharacterMotor motor, Animator animator, string playbackRateAnimationParameter)
        {
            var state = new HitStopCachedState { playbackName = playbackRateAnimationParameter };
            if (motor) state.characterVelocity = new Vector3(motor.velocity.x, Mathf.Max(0f, motor.velocity.y), motor.velocity.z);
            if (animator) state.playbackRate = animator.GetFloat(playbackRateAnimationParameter);
            return state;
        }

        protected void ConsumeHitStopCachedState(HitStopCachedState state, CharacterMotor motor, Animator animator)
        {
            if (motor) motor.velocity = state.characterVelocity;
            if (animator) animator.SetFloat(state.playbackName, state.playbackRate);
        }
    }

    public class BaseSkillState : BaseState
    {
        public GenericSkill activatorSkillSlot { get; set; }

        public bool IsKeyDownAuthority()
        {
            if (!skillLocator || !inputBank || !activatorSkillSlot) return false;
            switch (skillLocator.FindSkillSlot(activatorSkillSlot))
            {
                case SkillSlot.Primary: return inputBank.skill1.down;
                case SkillSlot.Secondary: return inputBank.skill2.down;
                case SkillSlot.Utility: return inputBank.skill3.down;
                case SkillSlot.Special: return inputBank.skill4.down;
                default: return false;
            }
        }
    }

    public class Idle : EntityState { }

    // The main state of a character: move input to the motor, jumping, sprinting, and the skill
    // buttons to their slots.
    public class GenericCharacterMain : BaseState
    {
        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority || !inputBank) return;
            if (characterMotor)
            {
                characterMotor.moveDirection = inputBank.moveVector;
                // This stub jumps only from the ground; the game also allows extra air jumps up to
                // the body's jump count.
                if (inputBank.jump.justPressed && characterMotor.isGrounded) characterMotor.Jump(characterBody ? characterBody.jumpPower : 15f);
            }
            if (characterDirection) characterDirection.moveVector = inputBank.moveVector;
            if (characterBody) characterBody.isSprinting = inputBank.sprint.down && inputBank.moveVector.sqrMagnitude > 0f;
            if (!skillLocator) return;
            HandleSkill(skillLocator.primary, inputBank.skill1);
            HandleSkill(skillLocator.secondary, inputBank.skill2);
            HandleSkill(skillLocator.utility, inputBank.skill3);
            HandleSkill(skillLocator.special, inputBank.skill4);
        }

        private void HandleSkill(GenericSkill slot, InputBankTest.ButtonState button)
        {
            if (!slot || !slot.skillDef || !button.down) return;
            if (slot.skillDef.mustKeyPress && !button.justPressed) return;
            if (CanExecuteSkill(slot)) slot.ExecuteIfReady();
        }

        public virtual bool CanExecuteSkill(GenericSkill skillSlot) => true;
    }
}
