// Stand-in for the game's damage: damage types and sources, DamageInfo and DamageReport,
// HealthComponent (armor, invincibility, force, stun, death), teams, hurt boxes and hit boxes, the
// overlap, blast and bullet attacks, and the global damage and death events.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using UnityEngine;

namespace RoR2
{
    /// <summary>
    /// TakeDamage is the single path for damage: the overlap, blast and bullet attacks choose
    /// victims among live hurt boxes, build a DamageInfo for each and pass it in. It scales the
    /// damage by armor and crit, applies force, stun and the goo debuff, and reports through
    /// GlobalEventManager. On lethal damage it runs Die, which hands the body to
    /// CharacterDeathBehavior or destroys the object.
    /// </summary>
    [Flags]
    public enum DamageType : ulong
    {
        Generic = 0, NonLethal = 1, BypassArmor = 2, ResetCooldownsOnKill = 4, SlowOnHit = 8, Stun1s = 32,
        BleedOnHit = 128, IgniteOnHit = 256, ClayGoo = 1024, AOE = 1 << 20, BypassOneShotProtection = 1 << 21
    }

    [Flags]
    public enum DamageSource { NoneSpecified = 0, Primary = 1, Secondary = 2, Utility = 4, Special = 8, Equipment = 16, DOT = 32, Hazard = 64 }

    public enum DamageColorIndex { Default, Poison, Heal, CritHeal, Item, WeakPoint, Bleed, Void, SuperBleed }

    public struct DamageTypeCombo
    {
        public DamageType damageType;
        public DamageSource damageSource;
        // Where R2API keeps the modded damage types (the real R2API patches this field in).
        public int[] r2apiModdedDamageTypes;

        public DamageTypeCombo(DamageType damageType, DamageSource damageSource)
        {
            this.damageType = damageType;
            this.damageSource = damageSource;
            r2apiModdedDamageTypes = null;
        }

        public static implicit operator DamageTypeCombo(DamageType type) => new DamageTypeCombo(type, DamageSource.NoneSpecified);
        public static DamageTypeCombo operator |(DamageTypeCombo combo, DamageType type) { combo.damageType |= type; return combo; }
        public static DamageType operator &(DamageTypeCombo combo, DamageType type) => combo.damageType & type;
        public bool Has(DamageType type) => (damageType & type) != 0;
        public override string ToString() => damageType + " (" + damageSource + ")";
    }

    public struct ProcChainMask { }

    public class DamageInfo
    {
        public float damage;
        public bool crit;
        public GameObject attacker;
        public GameObject inflictor;
        public Vector3 position;
        public Vector3 force;
        public bool rejected;
        public float procCoefficient = 1f;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public ProcChainMask procChainMask;
        public DotController.DotIndex dotIndex = DotController.DotIndex.None;
    }

    public class DamageReport
    {
        public readonly DamageInfo damageInfo;
        public readonly HealthComponent victim;
        public readonly float damageDealt;
        public readonly GameObject attacker;
        public readonly CharacterBody attackerBody;
        public readonly CharacterMaster attackerMaster;
        public readonly CharacterBody victimBody;
        public readonly CharacterMaster victimMaster;
        public readonly TeamIndex attackerTeamIndex;
        public readonly TeamIndex victimTeamIndex;
        public DamageTypeCombo damageType => damageInfo.damageType;

        public DamageReport(DamageInfo damageInfo, HealthComponent victim, float damageDealt)
        {
            this.damageInfo = damageInfo;
            this.victim = victim;
            this.damageDealt = damageDealt;
            attacker = damageInfo.attacker;
            attackerBody = attacker ? attacker.GetComponent<CharacterBody>() : null;
            attackerMaster = attackerBody ? attackerBody.master : null;
            attackerTeamIndex = TeamComponent.GetObjectTeam(attacker);
            victimBody = victim ? victim.body : null;
            victimMaster = victimBody ? victimBody.master : null;
            victimTeamIndex = TeamComponent.GetObjectTeam(victim ? victim.gameObject : null);
        }
    }

    public static class GlobalEventManager
    {
        public static event Action<DamageReport> onServerDamageDealt;
        public static event Action<DamageReport> onCharacterDeathGlobal;
        public static event Action<DamageReport> onCharacterDeathServer;
        // Runs for every hit that lands (R2API's DamageAPI and DotAPI work from here).
        public static event Action<DamageInfo, GameObject> onHitEnemy;

        internal static void ServerDamageDealt(DamageReport report)
        {
            onServerDamageDealt?.Invoke(report);
            if (report.victimBody) onHitEnemy?.Invoke(report.damageInfo, report.victimBody.gameObject);
        }

        internal static void CharacterDeath(DamageReport report)
        {
            onCharacterDeathServer?.Invoke(report);
            onCharacterDeathGlobal?.Invoke(report);
        }
    }

    public class HealthComponent : MonoBehaviour
    {
        public float health;
        public bool godMode;
        public CharacterBody body => GetComponent<CharacterBody>();
        public float fullHealth => body ? body.maxHealth : 100f;
        public bool alive => health > 0f && !dead;
        private bool dead;

        private void Awake()
        {
            health = fullHealth;
        }

        private void FixedUpdate()
        {
            if (alive && body && body.regen > 0f && body.outOfDanger) health = Mathf.Min(fullHealth, health + body.regen * Time.fixedDeltaTime);
        }

        /// <summary>
        /// procChainMask and nonRegen are ignored and the amount is never scaled, unlike the game,
        /// where healing items change the amount healed.
        /// </summary>
        public float Heal(float amount, ProcChainMask procChainMask, bool nonRegen = true)
        {
            if (!alive || amount <= 0f) return 0f;
            float before = health;
            health = Mathf.Min(fullHealth, health + amount);
            return health - before;
        }

        public float HealFraction(float fraction, ProcChainMask procChainMask) => Heal(fraction * fullHealth, procChainMask);

        public void TakeDamage(DamageInfo damageInfo)
        {
            if (!alive || damageInfo.rejected) return;
            var victimBody = body;
            if (godMode || victimBody && (victimBody.HasBuff(RoR2Content.Buffs.HiddenInvincibility) || victimBody.HasBuff(RoR2Content.Buffs.Immune)))
            {
                damageInfo.rejected = true;
                return;
            }
            // Damage goes straight to health: this stub has no barrier or shield to absorb it
            // first and no one-shot protection, so BypassOneShotProtection changes nothing here,
            // unlike the game.
            float damage = damageInfo.damage;
            if (victimBody && !damageInfo.damageType.Has(DamageType.BypassArmor))
            {
                float armor = victimBody.armor;
                damage *= armor >= 0f ? 100f / (100f + armor) : 2f - 100f / (100f - armor);
            }
            if (damageInfo.crit) damage *= 2f;
            if (damageInfo.damageType.Has(DamageType.NonLethal)) damage = Mathf.Min(damage, health - 1f);
            health -= damage;
            if (victimBody) victimBody.OnTookDamage();
            var attackerBody = damageInfo.attacker ? damageInfo.attacker.GetComponent<CharacterBody>() : null;
            if (attackerBody) attackerBody.OnDealtDamage();

            if (damageInfo.force != Vector3.zero)
            {
                var motor = GetComponent<CharacterMotor>();
                if (motor) motor.ApplyForce(damageInfo.force);
                else if (GetComponent<Rigidbody>()) GetComponent<Rigidbody>().AddForce(damageInfo.force, ForceMode.Impulse);
            }
            if (damageInfo.damageType.Has(DamageType.Stun1s))
            {
                var onHurt = GetComponent<SetStateOnHurt>();
                if (onHurt) onHurt.SetStun(1f);
            }
            if (victimBody && damageInfo.damageType.Has(DamageType.ClayGoo)) victimBody.AddTimedBuff(RoR2Content.Buffs.ClayGoo, 2f);

            var report = new DamageReport(damageInfo, this, damage);
            GlobalEventManager.ServerDamageDealt(report);
            if (health <= 0f && !dead) Die(report);
        }

        private void Die(DamageReport report)
        {
            dead = true;
            health = 0f;
            GlobalEventManager.CharacterDeath(report);
            var death = GetComponent<CharacterDeathBehavior>();
            if (death) death.OnDeath();
            else Destroy(gameObject);
            if (body && body.master) body.master.OnBodyDeath(body);
        }

        public void Suicide(GameObject killerOverride = null, GameObject inflictorOverride = null, DamageTypeCombo damageType = default)
        {
            if (!alive) return;
            var info = new DamageInfo { attacker = killerOverride, inflictor = inflictorOverride, damage = health, damageType = damageType | DamageType.BypassArmor, position = transform.position };
            health = 0f;
            Die(new DamageReport(info, this, info.damage));
        }
    }

    // Death: the body's machines go to the death state (the model is kept as a corpse if the model
    // locator says so), and the body object goes.
    public class CharacterDeathBehavior : MonoBehaviour
    {
        public EntityStateMachine deathStateMachine;
        public SerializableEntityStateType deathState = new SerializableEntityStateType(typeof(GenericCharacterDeath));
        public EntityStateMachine[] idleStateMachine = new EntityStateMachine[0];

        public void OnDeath()
        {
            foreach (var machine in idleStateMachine) if (machine) machine.SetNextState(new Idle());
            if (deathStateMachine) deathStateMachine.SetState(EntityStateCatalog.InstantiateState(deathState.stateType));
            else Destroy(gameObject);
        }
    }

    public class SetStateOnHurt : MonoBehaviour
    {
        public EntityStateMachine targetStateMachine;
        public bool canBeStunned = true;

        public void SetStun(float duration)
        {
            if (!canBeStunned || !targetStateMachine) return;
            targetStateMachine.SetInterruptState(new StunState { stunDuration = duration }, InterruptPriority.Stun);
        }
    }

    public enum TeamIndex : sbyte { None = -1, Neutral = 0, Player = 1, Monster = 2, Lunar = 3, Void = 4 }

    public class TeamComponent : MonoBehaviour
    {
        private TeamIndex teamIndexValue = TeamIndex.None;
        // A body is on the player-body layer on the player's team, else on the enemy-body layer.
        public TeamIndex teamIndex
        {
            get => teamIndexValue;
            set { teamIndexValue = value; gameObject.layer = (value == TeamIndex.Player ? LayerIndex.playerBody : LayerIndex.enemyBody).intVal; }
        }
        public static TeamIndex GetObjectTeam(GameObject go)
        {
            var team = go ? go.GetComponent<TeamComponent>() : null;
            return team ? team.teamIndex : TeamIndex.None;
        }
    }

    public enum AttackerFiltering { Default, AlwaysHit, NeverHitSelf, AlwaysHitSelf }

    public static class FriendlyFireManager
    {
        /// <summary>
        /// Hits between members of one team are never allowed here, while the game lets them
        /// through when friendly fire is turned on.
        /// </summary>
        public static bool ShouldDirectHitProceed(HealthComponent victim, TeamIndex attackerTeam) =>
            victim && TeamComponent.GetObjectTeam(victim.gameObject) != attackerTeam;
    }

    public class HurtBox : MonoBehaviour
    {
        public enum DamageModifier { Normal, SniperTarget, Weak, Barrier }
        public HealthComponent healthComponent;
        public HurtBoxGroup hurtBoxGroup;
        public bool isBullseye;
        public DamageModifier damageModifier;
        public short indexInGroup;
        public Collider collider => GetComponent<Collider>();
        public TeamIndex teamIndex => healthComponent ? TeamComponent.GetObjectTeam(healthComponent.gameObject) : TeamIndex.None;
        public bool Active => this && gameObject.activeInHierarchy && healthComponent && healthComponent.alive && (!hurtBoxGroup || hurtBoxGroup.hurtBoxesDeactivatorCounter <= 0);

        // Every live hurt box in the scene.
        public static IEnumerable<HurtBox> All => UnityEngine.Object.FindObjectsOfType<HurtBox>().Where(h => h.Active);

        // Whether the hurt box reaches within the radius of the point.
        internal bool Within(Vector3 point, float radius) => collider ? collider.Overlaps(point, radius) : (transform.position - point).magnitude <= radius;
    }

    public class HurtBoxGroup : MonoBehaviour
    {
        public HurtBox[] hurtBoxes = new HurtBox[0];
        public HurtBox mainHurtBox;
        public int bullseyeCount;
        public int hurtBoxesDeactivatorCounter;
    }

    public class HitBox : MonoBehaviour { }

    public class HitBoxGroup : MonoBehaviour
    {
        public string groupName;
        public HitBox[] hitBoxes = new HitBox[0];
    }

    public class OverlapAttack
    {
        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering = AttackerFiltering.NeverHitSelf;
        public float damage = 1f;
        public DamageTypeCombo damageType;
        public float procCoefficient = 1f;
        public GameObject hitEffectPrefab;
        public Vector3 forceVector;
        public float pushAwayForce;
        public HitBoxGroup hitBoxGroup;
        public bool isCrit;
        public DamageColorIndex damageColorIndex;
        public NetworkSoundEventIndex impactSound = NetworkSoundEventIndex.Invalid;
        private readonly List<HealthComponent> ignored = new List<HealthComponent>();

        public bool Fire(List<HurtBox> hitResults = null)
        {
            if (!hitBoxGroup) return false;
            bool any = false;
            foreach (var box in hitBoxGroup.hitBoxes)
            {
                if (!box || !box.gameObject.activeInHierarchy) continue;
                var t = box.transform;
                var half = Vector3.Scale(t.lossyScale, Vector3.one * 0.5f);
                half = new Vector3(Mathf.Abs(half.x), Mathf.Abs(half.y), Mathf.Abs(half.z));
                foreach (var hurtBox in HurtBox.All)
                {
                    var victim = hurtBox.healthComponent;
                    if (ignored.Contains(victim)) continue;
                    if (victim.gameObject == attacker && attackerFiltering != AttackerFiltering.AlwaysHitSelf) continue;
                    if (victim.gameObject != attacker && !FriendlyFireManager.ShouldDirectHitProceed(victim, teamIndex)) continue;
                    var collider = hurtBox.collider;
                    var point = collider ? collider.ClosestPoint(t.position) : hurtBox.transform.position;
                    var local = Quaternion.Inverse(t.rotation) * (point - t.position);
                    if (Mathf.Abs(local.x) > half.x || Mathf.Abs(local.y) > half.y || Mathf.Abs(local.z) > half.z) continue;
                    ignored.Add(victim);
                    var push = (victim.transform.position - (attacker ? attacker.transform.position : t.position)).normalized * pushAwayForce;
                    var info = new DamageInfo
                    {
                        attacker = attacker, inflictor = inflictor, damage = damage, crit = isCrit, position = point,
                        force = forceVector + push, procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex
                    };
                    if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, point, Vector3.up, true);
                    if (impactSound != NetworkSoundEventIndex.Invalid) EffectManager.SimpleSoundEffect(impactSound, point, true);
                    hitResults?.Add(hurtBox);
                    victim.TakeDamage(info);
                    any = true;
                }
            }
            return any;
        }

    }

    public class BlastAttack
    {
        public enum FalloffModel { None, Linear, SweetSpot }

        public struct Result
        {
            public int hitCount;
        }

        public GameObject attacker;
        public GameObject inflictor;
        public TeamIndex teamIndex;
        public AttackerFiltering attackerFiltering;
        public Vector3 position;
        public float radius;
        public float baseDamage;
        public float baseForce;
        public Vector3 bonusForce;
        public bool crit;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public FalloffModel falloffModel = FalloffModel.Linear;
        public float procCoefficient = 1f;
        public EffectIndex impactEffect = EffectIndex.Invalid;

        public Result Fire()
        {
            var hit = new HashSet<HealthComponent>();
            foreach (var hurtBox in HurtBox.All.ToList())
            {
                var victim = hurtBox.healthComponent;
                if (!victim || hit.Contains(victim)) continue;
                var collider = hurtBox.collider;
                var point = collider ? collider.ClosestPoint(position) : hurtBox.transform.position;
                float distance = (point - position).magnitude;
                if (distance > radius) continue;
                if (victim.gameObject == attacker && attackerFiltering == AttackerFiltering.NeverHitSelf) continue;
                if (victim.gameObject != attacker && !FriendlyFireManager.ShouldDirectHitProceed(victim, teamIndex)) continue;
                hit.Add(victim);
                float falloff = falloffModel == FalloffModel.Linear ? 1f - Mathf.Clamp01(distance / radius) * 0.75f
                    : falloffModel == FalloffModel.SweetSpot ? (distance / radius < 0.25f ? 1f : 0.5f) : 1f;
                var away = (victim.transform.position - position).normalized;
                var info = new DamageInfo
                {
                    attacker = attacker, inflictor = inflictor, damage = baseDamage * falloff, crit = crit, position = point,
                    force = away * baseForce * falloff + bonusForce, procCoefficient = procCoefficient, damageType = damageType | DamageType.AOE,
                    damageColorIndex = damageColorIndex
                };
                if (impactEffect != EffectIndex.Invalid) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point }, true);
                victim.TakeDamage(info);
            }
            return new Result { hitCount = hit.Count };
        }
    }

    public class BulletAttack
    {
        public enum FalloffModel { None, DefaultBullet, Buckshot }

        public GameObject owner;
        public GameObject weapon;
        public Vector3 origin;
        public Vector3 aimVector;
        public float minSpread, maxSpread;
        public uint bulletCount = 1;
        public float damage = 1f;
        public float force;
        public GameObject tracerEffectPrefab;
        public GameObject hitEffectPrefab;
        public string muzzleName = "";
        public bool isCrit;
        public float radius;
        public bool smartCollision;
        public float maxDistance = 200f;
        public float procCoefficient = 1f;
        public FalloffModel falloffModel = FalloffModel.DefaultBullet;
        public DamageTypeCombo damageType;
        public DamageColorIndex damageColorIndex;
        public LayerMask stopperMask = LayerIndex.world.mask | LayerIndex.entityPrecise.mask;

        // Each bullet hits the enemy hurt boxes within its radius along the ray, nearest first, until
        // the world or a hurt box on a layer the stopper mask names stops it.
        public void Fire()
        {
            var team = TeamComponent.GetObjectTeam(owner);
            for (int i = 0; i < bulletCount; i++)
            {
                // minSpread is ignored here, and the offset is a random point in a sphere scaled
                // by the tangent of maxSpread. The game instead picks the spread angle between
                // minSpread and maxSpread.
                var spread = UnityEngine.Random.insideUnitSphere * Mathf.Tan(maxSpread * Mathf.Deg2Rad);
                var ray = new Ray(origin, (aimVector.normalized + spread).normalized);
                float end = Physics.Raycast(ray, out var stop, maxDistance, stopperMask & ~LayerIndex.entityPrecise.mask) ? stop.distance : maxDistance;
                var hits = new List<(HurtBox hurtBox, float along)>();
                foreach (var hurtBox in HurtBox.All)
                {
                    if (hurtBox.healthComponent.gameObject == owner || !FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, team)) continue;
                    var centre = hurtBox.collider ? hurtBox.collider.bounds.center : hurtBox.transform.position;
                    float along = Vector3.Dot(centre - ray.origin, ray.direction);
                    if (along < 0f || along > end) continue;
                    float reach = radius + (hurtBox.collider ? hurtBox.collider.WorldRadius : 0.5f);
                    if ((ray.GetPoint(along) - centre).magnitude > reach) continue;
                    hits.Add((hurtBox, along));
                }
                foreach (var (hurtBox, along) in hits.OrderBy(h => h.along))
                {
                    float falloff = falloffModel == FalloffModel.DefaultBullet ? Mathf.Lerp(1f, 0.5f, Mathf.InverseLerp(25f, 60f, along)) : 1f;
                    var point = ray.GetPoint(along);
                    if (hitEffectPrefab) EffectManager.SimpleImpactEffect(hitEffectPrefab, point, -ray.direction, true);
                    hurtBox.healthComponent.TakeDamage(new DamageInfo
                    {
                        attacker = owner, inflictor = weapon, damage = damage * falloff, crit = isCrit, position = point,
                        force = ray.direction * force, procCoefficient = procCoefficient, damageType = damageType, damageColorIndex = damageColorIndex
                    });
                    if ((stopperMask & (1 << hurtBox.gameObject.layer)) != 0) { end = along; break; }
                }
                if (tracerEffectPrefab) EffectManager.SpawnEffect(tracerEffectPrefab, new EffectData { origin = ray.GetPoint(end), start = origin }, true);
            }
        }
    }
}

namespace EntityStates
{
    using RoR2;

    // The state a stunned body's machine is put in.
    public class StunState : BaseState
    {
        public float stunDuration = 1f;

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor) characterMotor.moveDirection = Vector3.zero;
            if (fixedAge >= stunDuration) outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Frozen;
    }

    // The death state: the model becomes a corpse (kept or removed as the model locator says) and the
    // body object goes.
    public class GenericCharacterDeath : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            var model = modelLocator ? modelLocator.modelTransform : null;
            if (model && modelLocator.preserveModel && !modelLocator.noCorpse)
            {
                model.SetParent(null, true);
                var ragdoll = model.GetComponent<RagdollController>();
                if (ragdoll) ragdoll.BeginRagdoll(characterMotor ? characterMotor.velocity : Vector3.zero);
            }
            Destroy(gameObject);
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Death;
    }
}
