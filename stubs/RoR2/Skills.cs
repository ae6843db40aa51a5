// Stand-in for the game's skills: SkillDef (readiness, stock and the state it starts), SteppedSkillDef,
// SkillFamily, GenericSkill (the slot: stock, recharge, overrides) and SkillLocator.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2.Skills
{
    public class SkillDef : ScriptableObject
    {
        public string skillName;
        public string skillNameToken;
        public string skillDescriptionToken;
        public string[] keywordTokens = new string[0];
        public Sprite icon;
        public string activationStateMachineName = "Weapon";
        public SerializableEntityStateType activationState;
        public InterruptPriority interruptPriority = InterruptPriority.Skill;
        public float baseRechargeInterval = 1f;
        public int baseMaxStock = 1;
        public int rechargeStock = 1;
        public int requiredStock = 1;
        public int stockToConsume = 1;
        public bool beginSkillCooldownOnSkillEnd;
        public bool canceledFromSprinting;
        public bool cancelSprintingOnActivation = true;
        public bool fullRestockOnAssign = true;
        public bool isCombatSkill = true;
        public bool mustKeyPress;
        public bool resetCooldownTimerOnUse;

        public virtual bool IsReady(GenericSkill skillSlot) => skillSlot.stock >= requiredStock;

        public virtual bool CanExecute(GenericSkill skillSlot) =>
            IsReady(skillSlot) && skillSlot.stateMachine && !skillSlot.stateMachine.HasPendingState()
            && skillSlot.stateMachine.CanInterruptState(interruptPriority);

        public virtual EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = EntityStateCatalog.InstantiateState(activationState.stateType);
            if (state is BaseSkillState skillState) skillState.activatorSkillSlot = skillSlot;
            return state;
        }

        public virtual void OnExecute(GenericSkill skillSlot)
        {
            skillSlot.stateMachine.SetInterruptState(InstantiateNextState(skillSlot), interruptPriority);
            if (cancelSprintingOnActivation && skillSlot.characterBody) skillSlot.characterBody.isSprinting = false;
            skillSlot.stock -= stockToConsume;
            if (resetCooldownTimerOnUse) skillSlot.rechargeStopwatch = 0f;
            if (skillSlot.characterBody) skillSlot.characterBody.OnSkillActivated(skillSlot);
        }

        public virtual void OnFixedUpdate(GenericSkill skillSlot)
        {
            skillSlot.RunRecharge(Time.fixedDeltaTime);
        }

        public virtual float GetRechargeInterval(GenericSkill skillSlot) => baseRechargeInterval;
    }

    public class SteppedSkillDef : SkillDef
    {
        public int stepCount = 2;
        public float stepGraceDuration = 0.1f;

        public interface IStepSetter
        {
            void SetStep(int i);
        }

        /// <summary>
        /// Per-slot steps live in dictionaries on the shared asset in this stub, unlike the game,
        /// where each slot gets its own instance data when the skill is assigned.
        /// </summary>
        private readonly Dictionary<GenericSkill, int> steps = new Dictionary<GenericSkill, int>();
        private readonly Dictionary<GenericSkill, float> idleTime = new Dictionary<GenericSkill, float>();

        public override EntityState InstantiateNextState(GenericSkill skillSlot)
        {
            var state = base.InstantiateNextState(skillSlot);
            steps.TryGetValue(skillSlot, out int step);
            if (state is IStepSetter setter) setter.SetStep(step);
            steps[skillSlot] = (step + 1) % Math.Max(1, stepCount);
            return state;
        }

        public override void OnFixedUpdate(GenericSkill skillSlot)
        {
            base.OnFixedUpdate(skillSlot);
            // Back to the first step once the slot's machine has been idle past the grace.
            bool idle = skillSlot.stateMachine && skillSlot.stateMachine.IsInMainState();
            idleTime.TryGetValue(skillSlot, out float idleFor);
            idleTime[skillSlot] = idle ? idleFor + Time.fixedDeltaTime : 0f;
            if (idle && idleTime[skillSlot] > stepGraceDuration) steps[skillSlot] = 0;
        }
    }

    public class SkillFamily : ScriptableObject
    {
        [Serializable]
        public struct Variant
        {
            public SkillDef skillDef;
            public UnlockableDef unlockableDef;
            public ViewablesCatalog.Node viewableNode;
        }

        public Variant[] variants = new Variant[0];
        public uint defaultVariantIndex;
        public SkillDef defaultSkillDef => variants.Length > 0 ? variants[Math.Min((int)defaultVariantIndex, variants.Length - 1)].skillDef : null;
    }
}

namespace RoR2
{
    using RoR2.Skills;

    public enum SkillSlot { None = -1, Primary, Secondary, Utility, Special }

    public class GenericSkill : MonoBehaviour
    {
        public enum SkillOverridePriority { Default, Loadout, Upgrade, Contextual, Replacement, Network }

        public string skillName;
        public bool hideInCharacterSelect;
        [SerializeField] private SkillFamily _skillFamily;
        public SkillFamily skillFamily => _skillFamily;

        private SkillDef baseSkillValue;
        private readonly List<(object source, SkillDef skill, SkillOverridePriority priority)> overrides = new List<(object, SkillDef, SkillOverridePriority)>();
        public int stock { get; set; }
        public float rechargeStopwatch { get; set; }
        private bool holdingCooldown;

        public SkillDef baseSkill => baseSkillValue ?? (_skillFamily ? _skillFamily.defaultSkillDef : null);
        public SkillDef skillDef { get; private set; }
        public SkillDef defaultSkillDef => _skillFamily ? _skillFamily.defaultSkillDef : null;
        public CharacterBody characterBody => GetComponent<CharacterBody>();
        public EntityStateMachine stateMachine { get; private set; }
        /// <summary>
        /// Max stock is just the skill's base value here, unlike the game, which adds the body's
        /// bonus stock.
        /// </summary>
        public int maxStock => skillDef ? skillDef.baseMaxStock : 1;
        public string skillNameToken => skillDef ? skillDef.skillNameToken : "";
        /// <summary>
        /// The interval is the skill's base interval with no changes, unlike the game, which scales
        /// it by the body's cooldown modifiers.
        /// </summary>
        public float finalRechargeInterval => skillDef ? skillDef.GetRechargeInterval(this) : 0f;
        public float cooldownRemaining => stock >= maxStock ? 0f : Mathf.Max(0f, finalRechargeInterval - rechargeStopwatch);
        public Sprite icon => skillDef ? skillDef.icon : null;

        private void Awake() => Refresh();

        public void SetBaseSkill(SkillDef skill)
        {
            baseSkillValue = skill;
            Refresh();
        }

        public void SetSkillOverride(object source, SkillDef skill, SkillOverridePriority priority)
        {
            if (overrides.Any(o => o.source == source && o.skill == skill && o.priority == priority)) return;
            overrides.Add((source, skill, priority));
            Refresh();
        }

        public void UnsetSkillOverride(object source, SkillDef skill, SkillOverridePriority priority)
        {
            overrides.RemoveAll(o => o.source == source && o.skill == skill && o.priority == priority);
            Refresh();
        }

        private void Refresh()
        {
            var chosen = overrides.Count > 0 ? overrides.OrderBy(o => o.priority).Last().skill : baseSkill;
            if (chosen == skillDef) return;
            skillDef = chosen;
            holdingCooldown = false;
            stateMachine = skillDef ? EntityStateMachine.FindByCustomName(gameObject, skillDef.activationStateMachineName) : null;
            if (skillDef && skillDef.fullRestockOnAssign) stock = maxStock;
            rechargeStopwatch = 0f;
        }

        public bool IsReady() => skillDef && skillDef.IsReady(this);
        public bool CanExecute() => skillDef && skillDef.CanExecute(this);

        public bool ExecuteIfReady()
        {
            if (!CanExecute()) return false;
            skillDef.OnExecute(this);
            if (skillDef.beginSkillCooldownOnSkillEnd) holdingCooldown = true;
            return true;
        }

        public void RunRecharge(float dt)
        {
            if (holdingCooldown)
            {
                // Held while the skill's state is pending or running in its machine.
                if (stateMachine && (stateMachine.HasPendingState() || stateMachine.state?.GetType() == skillDef.activationState.stateType)) return;
                holdingCooldown = false;
            }
            if (stock >= maxStock) return;
            rechargeStopwatch += dt;
            if (rechargeStopwatch >= finalRechargeInterval)
            {
                rechargeStopwatch = 0f;
                stock = Math.Min(maxStock, stock + (skillDef ? skillDef.rechargeStock : 1));
            }
        }

        public void Reset()
        {
            stock = maxStock;
            rechargeStopwatch = 0f;
        }

        private void FixedUpdate()
        {
            if (skillDef) skillDef.OnFixedUpdate(this);
        }
    }

    public class SkillLocator : MonoBehaviour
    {
        public GenericSkill primary, secondary, utility, special;


        public SkillSlot FindSkillSlot(GenericSkill skill)
        {
            if (!skill) return SkillSlot.None;
            if (skill == primary) return SkillSlot.Primary;
            if (skill == secondary) return SkillSlot.Secondary;
            if (skill == utility) return SkillSlot.Utility;
            if (skill == special) return SkillSlot.Special;
            return SkillSlot.None;
        }

    }
}
