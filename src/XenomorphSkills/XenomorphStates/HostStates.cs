/*
 * Entity states for a host form: a short blink that can end in a fiery blast, a flame breath that
 * fires small bullets on a timer, and a charged nova with a larger variant. Variants are
 * subclasses that only override virtual properties, so the blink-blast and the big nova run the
 * same code as their base states with different numbers. Movement and damage happen only on the
 * authority side, while sounds and visual objects are created on every peer. Each state returns to
 * main through outer.SetNextStateToMain, and only the authority calls it: the blink does so
 * straight away, and the others wait for a fixedAge threshold.
 */
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.Networking;
using Xenomorph;
using Util = RoR2.Util;

namespace XenomorphSkills.XenomorphStates
{
    // blink teleport
    public class HostBlinkState : BaseSkillState
    {
        /// <summary>
        /// Read by Blink after the move, so a subclass that returns true adds a blast at the
        /// arrival point without changing the teleport itself.
        /// </summary>
        protected virtual bool Explodes => false;

        /// <summary>
        /// The wall drop, the sound and the state entry run on every peer. Only the authority
        /// computes the destination and moves the body, so the teleport is applied once.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            XenoUtil.DropFromWall(gameObject, isAuthority);
            Util.PlaySound("Play_child_frolic_teleport", gameObject);
            if (isAuthority)
                Blink();
        }

        private void Blink()
        {
            Ray aim = GetAimRay();
            // The point comes from HostAim.Point with 20 as its second argument. It is then pulled
            // back along the aim by the body radius plus 0.5, so the body does not end up inside
            // whatever the ray reached. For example, a radius of 1 pulls it back 1.5 units.
            Vector3 target = HostAim.Point(aim, 20f);
            target -= aim.direction * (characterBody.radius + 0.5f);

            // drop to the ground at the target spot
            Vector3 from = target + Vector3.up * 2f;
            // The ray starts 2 units above the target and searches 30 units down against world
            // geometry only. If it finds nothing, the target keeps its aimed height and the body
            // is placed in the air.
            if (Physics.Raycast(from, Vector3.down, out RaycastHit hit, 30f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore))
                target = hit.point;

            // The departure effect is spawned before the move, so it marks the old core position.
            // The arrival effect further down marks the new one.
            if (LifeCycle.HostFx.ChildTeleport)
                EffectManager.SpawnEffect(LifeCycle.HostFx.ChildTeleport,
                    new EffectData { origin = characterBody.corePosition, rotation = Util.QuaternionSafeLookRotation(aim.direction) }, true);

            if (characterMotor)
            {
                // The body is lifted 0.1 above the ground point so it is not placed into the
                // floor. Its velocity is cleared so no earlier momentum carries past the teleport.
                characterMotor.Motor.SetPositionAndRotation(target + Vector3.up * 0.1f, transform.rotation, true);
                characterMotor.velocity = Vector3.zero;
            }

            if (LifeCycle.HostFx.ChildTeleport)
                EffectManager.SpawnEffect(LifeCycle.HostFx.ChildTeleport,
                    new EffectData { origin = target + Vector3.up, rotation = Util.QuaternionSafeLookRotation(aim.direction) }, true);

            if (Explodes)
            {
                // There is no falloff, so every enemy within 9 units takes the full 4x damage. For
                // example, a damageStat of 12 gives 48 per target, and each target is also set
                // alight.
                BlastAttack blast = new BlastAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    position = target + Vector3.up,
                    radius = 9f,
                    baseDamage = damageStat * 4f,
                    baseForce = 800f,
                    crit = RollCrit(),
                    damageType = DamageType.IgniteOnHit,
                    falloffModel = BlastAttack.FalloffModel.None,
                    procCoefficient = 1f,
                    attackerFiltering = AttackerFiltering.NeverHitSelf
                };
                // Set after the initializer because the source lives inside the damageType value
                // that the initializer has just assigned.
                blast.damageType.damageSource = DamageSource.Utility;
                blast.Fire();

                if (LifeCycle.HostFx.ChildBlast)
                    EffectManager.SpawnEffect(LifeCycle.HostFx.ChildBlast,
                        new EffectData { origin = target + Vector3.up, scale = 9f }, true);
            }

            // The blink has no duration: the state ends in the same call that moved the body.
            outer.SetNextStateToMain();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // utility variant that blasts on arrival
    public class HostBlinkBlastState : HostBlinkState
    {
        protected override bool Explodes => true;
    }

    // flame breath
    public class HostFlamebreathState : BaseSkillState
    {
        /// <summary>
        /// Seconds between bullets. Over the 1.8 s breath this gives about 18 bullets. The timer
        /// starts at 0, so the first bullet fires on the first authority tick.
        /// </summary>
        private const float tick = 0.1f;
        private float timer;
        private Transform muzzle;
        private GameObject flame;

        public override void OnEnter()
        {
            base.OnEnter();
            StartAimMode(2.3f);
            Util.PlaySound("Play_lemurianBruiser_m2_loop", gameObject);

            // Falls back to the Head child. If neither exists, the flame spawns at aimOrigin and
            // is left unparented.
            muzzle = FindModelChild("MuzzleMouth") ?? FindModelChild("Head");

            // Given 1.8, the same length as the breath, which ends at fixedAge 1.8.
            HostAim.Cosmetic(this, GetModelTransform(), 1.8f);

            if (LifeCycle.HostFx.Flamebreath)
            {
                flame = Object.Instantiate(LifeCycle.HostFx.Flamebreath,
                    muzzle ? muzzle.position : characterBody.aimOrigin, Quaternion.identity);
                // worldPositionStays keeps the spawn position, and the flame then follows the
                // muzzle as it moves.
                if (muzzle) flame.transform.SetParent(muzzle, true);

                foreach (ParticleSystem ps in flame.GetComponentsInChildren<ParticleSystem>())
                    ps.Play();
            }
        }

        /// <summary>
        /// Runs each frame on every peer, so the visible flame turns with the aim even on peers
        /// that fire no bullets.
        /// </summary>
        public override void Update()
        {
            base.Update();
            if (flame)
                flame.transform.rotation = Util.QuaternionSafeLookRotation(GetAimRay().direction);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (!isAuthority) return;

            // Adding tick to the timer, instead of resetting it to tick, keeps any overshoot, so
            // the average rate stays at one bullet per 0.1 s. At a 0.02 s step, for example, this
            // is one bullet every fifth tick.
            timer -= Time.fixedDeltaTime;
            if (timer <= 0f)
            {
                timer += tick;
                Ray aim = GetAimRay();

                // a cone of short-range bullets straight down the barrel
                BulletAttack bullet = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aim.origin,
                    aimVector = aim.direction,
                    minSpread = 0f,
                    maxSpread = 2f,
                    bulletCount = 1,
                    damage = damageStat * 0.7f,
                    force = 50f,
                    isCrit = RollCrit(),
                    radius = 1.8f,
                    smartCollision = true,
                    stopperMask = LayerIndex.world.mask,
                    maxDistance = 15f,
                    procCoefficient = 0.5f,
                    falloffModel = BulletAttack.FalloffModel.None,
                    damageType = DamageType.IgniteOnHit,
                };
                // Tags the hits as secondary-slot damage. Like the blink, this is set after the
                // initializer because it is stored inside damageType.
                bullet.damageType.damageSource = DamageSource.Secondary;
                bullet.Fire();
            }

            // The state ends on time, however many bullets have fired.
            if (fixedAge >= 1.8f)
                outer.SetNextStateToMain();
        }

        /// <summary>
        /// Runs on every exit, interruptions included, so the loop's end sound always plays and the
        /// flame object is always removed.
        /// </summary>
        public override void OnExit()
        {
            Util.PlaySound("Play_lemurianBruiser_m2_end", gameObject);
            if (flame) Destroy(flame);
            base.OnExit();
        }

        /// <summary>
        /// A lower minimum than the other host states, so a PrioritySkill state can cut the breath
        /// short.
        /// </summary>
        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.Skill;
    }

    // nova
    public class HostNovaState : BaseSkillState
    {
        /// <summary>
        /// The big nova overrides these timing, size, damage, effect and sound values, and the
        /// logic below reads only these properties.
        /// </summary>
        protected virtual float ChargeTime => 0.6f;
        protected virtual float Radius => 14f;
        protected virtual float Damage => 5f;
        protected virtual GameObject ChargeEffect => LifeCycle.HostFx.JellyCharge;
        protected virtual GameObject BlastEffect => LifeCycle.HostFx.JellyNova;
        protected virtual string ChargeSound => "Play_jellyfish_detonate_pre";
        protected virtual string BlastSound => "Play_jellyfish_detonate";

        private GameObject charge;
        /// <summary>
        /// Keeps the blast to a single shot, because FixedUpdate keeps running for 0.2 s after the
        /// charge ends.
        /// </summary>
        private bool fired;

        public override void OnEnter()
        {
            base.OnEnter();
            Util.PlaySound(ChargeSound, gameObject);

            HostAim.Cosmetic(this, GetModelTransform(), ChargeTime);

            if (ChargeEffect)
            {
                charge = Object.Instantiate(ChargeEffect, characterBody.corePosition, Quaternion.identity);
                charge.transform.SetParent(transform, true);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // For the whole state, the movement input is scaled to 30% each tick on the authority.
            if (isAuthority && characterMotor)
                characterMotor.moveDirection *= 0.3f;

            // Runs on every peer so each one plays the blast sound and removes its charge effect.
            // Only the authority deals damage.
            if (!fired && fixedAge >= ChargeTime)
            {
                fired = true;
                Util.PlaySound(BlastSound, gameObject);
                if (charge) Destroy(charge);

                if (isAuthority)
                    Blast();
            }

            // The state lingers 0.2 s after the blast: it ends at 0.8 s for the base nova and 2.2
            // s for the big one.
            if (isAuthority && fixedAge >= ChargeTime + 0.2f)
                outer.SetNextStateToMain();
        }

        private void Blast()
        {
            // The blast is centred on the body with no falloff. Damage is damageStat times Damage:
            // with a damageStat of 12, that is 60 for the base nova and 168 for the big one.
            BlastAttack blast = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = characterBody.corePosition,
                radius = Radius,
                baseDamage = damageStat * Damage,
                baseForce = 1000f,
                crit = RollCrit(),
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                attackerFiltering = AttackerFiltering.NeverHitSelf
            };
            blast.damageType.damageSource = DamageSource.Utility;
            blast.Fire();

            // The effect is scaled by the same Radius, so its size matches the area that was hit.
            if (BlastEffect)
                EffectManager.SpawnEffect(BlastEffect,
                    new EffectData { origin = characterBody.corePosition, scale = Radius }, true);
        }

        public override void OnExit()
        {
            // Covers an interruption before the blast, when FixedUpdate has not yet removed the
            // charge effect.
            if (charge) Destroy(charge);
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority() => InterruptPriority.PrioritySkill;
    }

    // The Vagrant: the big one
    public class HostMegaNovaState : HostNovaState
    {
        /// <summary>
        /// Compared with the base nova, the charge takes more than three times as long, the radius
        /// doubles and the damage is 2.8x.
        /// </summary>
        protected override float ChargeTime => 2.0f;
        protected override float Radius => 28f;
        protected override float Damage => 14f;
        protected override GameObject ChargeEffect => LifeCycle.HostFx.VagrantCharge;
        protected override GameObject BlastEffect => LifeCycle.HostFx.VagrantNova;
        protected override string ChargeSound => "Play_vagrant_R_charge";
        protected override string BlastSound => "Play_vagrant_R_explode";
    }
}
