// Stand-in for the game's CharacterBody: base and per-level stats recalculated from buffs, items
// and the stat hook, buffs (timed and counted), the body's positions, and skill activation events.
using System;
using System.Collections.Generic;
using System.Linq;
using RoR2.Skills;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// Stats are rebuilt from level, the CloakSpeed and Weak buffs and sprinting, then handed to
    /// onRecalculateStats, whose handlers can overwrite them through SetStats. Buff changes,
    /// OnInventoryChanged and a change of sprint only mark the stats dirty, and FixedUpdate
    /// rebuilds them at most once per step, after it has ticked the timed buffs. Timed buffs are
    /// kept in a list beside the count map and give back one count each when their timer runs out.
    /// </summary>
    public enum BodyIndex { None = -1 }

    public class CharacterBody : MonoBehaviour
    {
        [Flags]
        public enum BodyFlags { None = 0, IgnoreFallDamage = 1, Mechanical = 2, Masterless = 4, ImmuneToExecutes = 8, SprintAnyDirection = 16, ResistantToAOE = 32, HasBackstabPassive = 64, Void = 1024 }

        public string baseNameToken;
        public string subtitleNameToken;
        public BodyFlags bodyFlags;
        public bool isChampion;
        public Transform aimOriginTransform;
        public Transform coreTransform;
        public float baseMaxHealth = 100f, levelMaxHealth = 30f;
        public float baseRegen = 1f, levelRegen = 0.2f;
        public float baseMoveSpeed = 7f, levelMoveSpeed;
        public float baseAcceleration = 80f;
        public float baseJumpPower = 15f, levelJumpPower;
        public float baseDamage = 12f, levelDamage = 2.4f;
        public float baseAttackSpeed = 1f, levelAttackSpeed;
        public float baseCrit = 1f, levelCrit;
        public float baseArmor, levelArmor;
        public int baseJumpCount = 1;
        public float sprintingSpeedMultiplier = 1.45f;

        public BodyIndex bodyIndex { get; set; } = BodyIndex.None;
        // The loadout's skin for this body, which the model's skin controller applies.
        public int skinIndex;
        public float level { get; set; } = 1f;
        public float maxHealth { get; private set; }
        public float regen { get; private set; }
        public float moveSpeed { get; private set; }
        public float acceleration { get; private set; }
        public float jumpPower { get; private set; }
        public float damage { get; private set; }
        public float attackSpeed { get; private set; }
        public float crit { get; private set; }
        public float armor { get; private set; }
        public int maxJumpCount { get; private set; }
        public bool isSprinting { get; set; }
        public bool isBoss => master && master.isBoss;
        /// <summary>
        /// Always true in this stub, whereas in the game it depends on whether this client or the
        /// server has network authority over the body.
        /// </summary>
        public bool hasEffectiveAuthority => true;
        public float outOfCombatStopwatch { get; private set; } = 10f;
        public float outOfDangerStopwatch { get; private set; } = 10f;
        public bool outOfCombat => outOfCombatStopwatch >= 5f;
        public bool outOfDanger => outOfDangerStopwatch >= 7f;

        public CharacterMaster master { get; set; }
        public Inventory inventory => master ? master.inventory : null;
        public HealthComponent healthComponent => GetComponent<HealthComponent>();
        public SkillLocator skillLocator => GetComponent<SkillLocator>();
        public CharacterMotor characterMotor => GetComponent<CharacterMotor>();
        public InputBankTest inputBank => GetComponent<InputBankTest>();
        public ModelLocator modelLocator => GetComponent<ModelLocator>();
        public TeamComponent teamComponent => GetComponent<TeamComponent>();
        public CharacterDirection characterDirection => GetComponent<CharacterDirection>();
        public HurtBox mainHurtBox
        {
            get
            {
                var model = modelLocator ? modelLocator.modelTransform : null;
                var group = model ? model.GetComponent<HurtBoxGroup>() : null;
                return group ? group.mainHurtBox : null;
            }
        }

        public float radius
        {
            get
            {
                var capsule = GetComponent<CapsuleCollider>();
                return capsule ? capsule.radius * transform.lossyScale.x : 1f;
            }
        }

        public Vector3 corePosition => coreTransform ? coreTransform.position : transform.position;
        public Vector3 aimOrigin => aimOriginTransform ? aimOriginTransform.position : transform.position;
        public Vector3 footPosition
        {
            get
            {
                var motor = characterMotor ? characterMotor.Motor : null;
                if (motor) return transform.position + transform.up * (motor.YOffset - motor.Height * 0.5f);
                var capsule = GetComponent<CapsuleCollider>();
                return capsule ? transform.position + Vector3.down * (capsule.height * 0.5f - capsule.center.y) : transform.position;
            }
        }

        public event Action<GenericSkill> onSkillActivatedAuthority;
        public event Action<GenericSkill> onSkillActivatedServer;
        public event Action onInventoryChanged;
        public static event Action<CharacterBody> onBodyStartGlobal;
        public static event Action<CharacterBody> onBodyDestroyGlobal;
        // The hook point for stat changes (R2API's RecalculateStatsAPI adds to it).
        public static event Action<CharacterBody> onRecalculateStats;

        private readonly Dictionary<BuffDef, int> buffs = new Dictionary<BuffDef, int>();
        private readonly List<(BuffDef buff, float timer)> timedBuffs = new List<(BuffDef, float)>();
        private bool statsDirty = true;

        private void Awake() => RecalculateStats();

        private void Start()
        {
            RecalculateStats();
            onBodyStartGlobal?.Invoke(this);
        }

        private void OnDestroy() => onBodyDestroyGlobal?.Invoke(this);

        public void OnInventoryChanged()
        {
            statsDirty = true;
            onInventoryChanged?.Invoke();
        }

        public void OnSkillActivated(GenericSkill skill)
        {
            if (skill.skillDef && skill.skillDef.isCombatSkill) outOfCombatStopwatch = 0f;
            onSkillActivatedAuthority?.Invoke(skill);
            onSkillActivatedServer?.Invoke(skill);
        }

        internal void OnTookDamage() => outOfDangerStopwatch = 0f;
        internal void OnDealtDamage() => outOfCombatStopwatch = 0f;

        public bool RollCrit() => Util.CheckRoll(crit, master);

        public int GetBuffCount(BuffDef buff) => buff && buffs.TryGetValue(buff, out int n) ? n : 0;
        public int GetBuffCount(BuffIndex index) => GetBuffCount(BuffCatalog.GetBuffDef(index));
        public bool HasBuff(BuffDef buff) => GetBuffCount(buff) > 0;
        public bool HasBuff(BuffIndex index) => GetBuffCount(index) > 0;

        public void SetBuffCount(BuffIndex index, int count) => SetBuffCount(BuffCatalog.GetBuffDef(index), count);
        public void SetBuffCount(BuffDef buff, int count)
        {
            if (!buff) return;
            if (count <= 0) buffs.Remove(buff);
            else buffs[buff] = buff.canStack ? count : 1;
            statsDirty = true;
        }

        public void AddBuff(BuffDef buff) => SetBuffCount(buff, GetBuffCount(buff) + 1);
        public void AddBuff(BuffIndex index) => AddBuff(BuffCatalog.GetBuffDef(index));
        public void RemoveBuff(BuffDef buff) => SetBuffCount(buff, GetBuffCount(buff) - 1);
        public void RemoveBuff(BuffIndex index) => RemoveBuff(BuffCatalog.GetBuffDef(index));

        public void AddTimedBuff(BuffDef buff, float duration)
        {
            if (!buff) return;
            if (!buff.canStack)
            {
                // A non-stacking buff refreshes its one timer.
                int i = timedBuffs.FindIndex(t => t.buff == buff);
                if (i >= 0)
                {
                    timedBuffs[i] = (buff, Mathf.Max(timedBuffs[i].timer, duration));
                    return;
                }
                if (HasBuff(buff)) return;
            }
            timedBuffs.Add((buff, duration));
            AddBuff(buff);
        }

        public void AddTimedBuff(BuffIndex index, float duration) => AddTimedBuff(BuffCatalog.GetBuffDef(index), duration);

        public IEnumerable<(BuffDef buff, int count)> activeBuffs => buffs.Select(b => (b.Key, b.Value));


        public void RecalculateStats()
        {
            statsDirty = false;
            float levels = level - 1f;
            maxHealth = baseMaxHealth + levelMaxHealth * levels;
            regen = baseRegen + levelRegen * levels;
            moveSpeed = baseMoveSpeed + levelMoveSpeed * levels;
            acceleration = baseAcceleration;
            jumpPower = baseJumpPower + levelJumpPower * levels;
            damage = baseDamage + levelDamage * levels;
            attackSpeed = baseAttackSpeed + levelAttackSpeed * levels;
            crit = baseCrit + levelCrit * levels;
            armor = baseArmor + levelArmor * levels;
            maxJumpCount = baseJumpCount;
            // Only these two buffs and sprinting change the stats here. The game's version also
            // applies the inventory's items and many more buffs, so OnInventoryChanged marks the
            // stats dirty but no item alters them.
            if (HasBuff(RoR2Content.Buffs.CloakSpeed)) moveSpeed *= 1.4f;
            if (HasBuff(RoR2Content.Buffs.Weak)) { armor -= 30f; moveSpeed *= 0.6f; damage *= 0.6f; }
            if (isSprinting) moveSpeed *= sprintingSpeedMultiplier;
            var statHooks = onRecalculateStats;
            if (statHooks != null) statHooks(this);
            var health = healthComponent;
            if (health && health.health > maxHealth) health.health = maxHealth;
        }

        // Used by the stat hook to write its sums back.
        public void SetStats(float maxHealth, float regen, float moveSpeed, float jumpPower, float damage, float attackSpeed, float crit, float armor)
        {
            this.maxHealth = maxHealth;
            this.regen = regen;
            this.moveSpeed = moveSpeed;
            this.jumpPower = jumpPower;
            this.damage = damage;
            this.attackSpeed = attackSpeed;
            this.crit = crit;
            this.armor = armor;
        }

        private bool wasSprinting;

        private void FixedUpdate()
        {
            outOfCombatStopwatch += Time.fixedDeltaTime;
            outOfDangerStopwatch += Time.fixedDeltaTime;
            for (int i = timedBuffs.Count - 1; i >= 0; i--)
            {
                var (buff, timer) = timedBuffs[i];
                timer -= Time.fixedDeltaTime;
                if (timer <= 0f)
                {
                    timedBuffs.RemoveAt(i);
                    RemoveBuff(buff);
                }
                else timedBuffs[i] = (buff, timer);
            }
            if (isSprinting != wasSprinting) { wasSprinting = isSprinting; statsDirty = true; }
            if (statsDirty) RecalculateStats();
        }
    }

    public class BuffDef : ScriptableObject
    {
        public Color buffColor = Color.white;
        public bool canStack;
        public bool isDebuff;
        public bool isHidden;
        public Sprite iconSprite;
        public BuffIndex buffIndex { get; set; } = BuffIndex.None;
    }

    public enum BuffIndex { None = -1 }


    public static class BuffCatalog
    {
        private static BuffDef[] buffDefs = new BuffDef[0];
        public static void SetBuffDefs(BuffDef[] defs)
        {
            buffDefs = defs;
            for (int i = 0; i < defs.Length; i++) defs[i].buffIndex = (BuffIndex)i;
        }
        public static BuffDef GetBuffDef(BuffIndex index) => index >= 0 && (int)index < buffDefs.Length ? buffDefs[(int)index] : null;
        public static BuffIndex FindBuffIndex(string name) => buffDefs.FirstOrDefault(b => b.name == name)?.buffIndex ?? BuffIndex.None;
    }
}
