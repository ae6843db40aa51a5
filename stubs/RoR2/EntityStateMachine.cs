// Stand-in for the game's EntityStateMachine (one running state, a pending next state, interrupt
// priorities, the main state), its NetworkStateMachine list and the EntityStateCatalog.
using System;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    public class EntityStateMachine : MonoBehaviour
    {
        public string customName;
        public SerializableEntityStateType initialStateType;
        public SerializableEntityStateType mainStateType;

        public EntityState state { get; private set; }
        private EntityState nextState;
        public bool destroying { get; private set; }
        public CommonComponentCache commonComponents;

        public struct CommonComponentCache
        {
            public CharacterBody characterBody;
            public CharacterMotor characterMotor;
            public CharacterDirection characterDirection;
            public InputBankTest inputBank;
            public SkillLocator skillLocator;
            public HealthComponent healthComponent;
            public ModelLocator modelLocator;
            public TeamComponent teamComponent;
            public CameraTargetParams cameraTargetParams;
            public Rigidbody rigidbody;

            public CommonComponentCache(GameObject go)
            {
                characterBody = go.GetComponent<CharacterBody>();
                characterMotor = go.GetComponent<CharacterMotor>();
                characterDirection = go.GetComponent<CharacterDirection>();
                inputBank = go.GetComponent<InputBankTest>();
                skillLocator = go.GetComponent<SkillLocator>();
                healthComponent = go.GetComponent<HealthComponent>();
                modelLocator = go.GetComponent<ModelLocator>();
                teamComponent = go.GetComponent<TeamComponent>();
                cameraTargetParams = go.GetComponent<CameraTargetParams>();
                rigidbody = go.GetComponent<Rigidbody>();
            }
        }

        private void Awake()
        {
            commonComponents = new CommonComponentCache(gameObject);
            state = new Idle { outer = this };
        }

        private void Start()
        {
            commonComponents = new CommonComponentCache(gameObject);
            if (nextState == null && initialStateType.stateType != null && state is Idle && state.GetType() == typeof(Idle))
            {
                SetState(EntityStateCatalog.InstantiateState(initialStateType.stateType));
            }
        }

        public static EntityStateMachine FindByCustomName(GameObject go, string name) =>
            go ? go.GetComponents<EntityStateMachine>().FirstOrDefault(m => m.customName == name) : null;

        public bool HasPendingState() => nextState != null;
        public bool IsInMainState() => state != null && state.GetType() == mainStateType.stateType;
        public bool CanInterruptState(InterruptPriority priority) => (nextState ?? state).GetMinimumInterruptPriority() <= priority;

        public void SetNextState(EntityState newNextState)
        {
            newNextState.outer = this;
            nextState = newNextState;
        }

        public void SetNextStateToMain() => SetNextState(EntityStateCatalog.InstantiateState(mainStateType.stateType ?? typeof(Idle)));

        public bool SetInterruptState(EntityState newNextState, InterruptPriority priority)
        {
            if (!CanInterruptState(priority)) return false;
            SetNextState(newNextState);
            return true;
        }

        public void SetState(EntityState newState)
        {
            nextState = null;
            newState.outer = this;
            var old = state;
            state = newState;
            old?.OnExit();
            if (state == newState) state.OnEnter();
        }

        private void FixedUpdate()
        {
            if (nextState != null) SetState(nextState);
            state?.FixedUpdate();
        }

        private void Update()
        {
            if (nextState != null) SetState(nextState);
            state?.Update();
        }

        private void OnDestroy()
        {
            destroying = true;
            state?.OnExit();
            state = null;
        }
    }

    public class NetworkStateMachine : MonoBehaviour
    {
        /// <summary>
        /// Nothing in this stub reads stateMachines, so no state is ever sent over the network. The
        /// game's NetworkStateMachine uses this list to keep these machines' states in step between
        /// the server and the clients.
        /// </summary>
        [SerializeField] private EntityStateMachine[] stateMachines = new EntityStateMachine[0];
    }

    public static class EntityStateCatalog
    {
        public static EntityState InstantiateState(Type stateType)
        {
            if (stateType == null || !typeof(EntityState).IsAssignableFrom(stateType)) return new Idle();
            var state = (EntityState)Activator.CreateInstance(stateType);
            ApplyConfiguration(state);
            return state;
        }

        public static EntityState InstantiateState(ref SerializableEntityStateType type) => InstantiateState(type.stateType);

        // The values that entity state configurations set on each new state of their type.
        private static void ApplyConfiguration(EntityState state)
        {
            foreach (var configuration in ContentManagement.ContentManager.entityStateConfigurations)
            {
                if (configuration.targetType.stateType == null || !configuration.targetType.stateType.IsInstanceOfType(state)) continue;
                foreach (var field in configuration.serializedFieldsCollection.serializedFields)
                {
                    var info = configuration.targetType.stateType.GetField(field.fieldName);
                    if (info != null) info.SetValue(state, field.fieldValue.objectValue ?? ParseValue(field.fieldValue.stringValue, info.FieldType));
                }
            }
        }

        private static object ParseValue(string text, Type type) =>
            text == null ? null : type == typeof(string) ? text : Convert.ChangeType(text, type, System.Globalization.CultureInfo.InvariantCulture);
    }
}
