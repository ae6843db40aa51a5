/*
 * Generic skill states for hosts. HostProjectileSkillDef carries all tuning, and
 * HostProjectileState reads it from the activating slot to fire projectiles, lobs, acid rain or
 * hitscan bullets at one target point chosen per cast. HostAim supplies the crosshair point, lob
 * velocities, a melee hitbox lookup and cosmetic motion. HostSlamState plants the host and fires a
 * stunning blast ahead of it. HostRamState drives the host forward along its flattened aim with a
 * stunning contact attack. Damage is applied only by the authority.
 */
using Xenomorph;
using static Xenomorph.LifeCycle;
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Networking;

namespace XenomorphSkills.XenomorphStates
{
    // ---------- Host Skills generic firing ----------
    // One skill class covers every projectile host skill: the SkillDef carries the prefab,
    // the count/spread/arc shape and the cast time. Hosts with a tracer or no projectile
    // fire a hitscan instead.
    public class HostProjectileSkillDef : RoR2.Skills.SkillDef
    {
        /// <summary>
        /// When null, or when tracer is set, Fire shoots a hitscan bullet instead.
        /// </summary>
        public GameObject projectile;
        /// <summary>
        /// Lobbed from the aim origin alongside shot 0 of each cast, at half damage and zero force.
        /// </summary>
        public GameObject extraProjectile;
        public GameObject tracer;
        /// <summary>
        /// Spawned at the muzzle and parented to it for the wind-up; used only when chargeTime &gt;
        /// 0.
        /// </summary>
        public GameObject chargeEffect;
        /// <summary>
        /// Played on entry only when there is no charge.
        /// </summary>
        public string sound;
        public float damage = 1f; // damageStat multiplier
        /// <summary>
        /// Post-charge length in seconds before attack speed; chargeTime is added on top.
        /// </summary>
        public float duration = 0.5f;
        public float force = 300f;
        /// <summary>
        /// Doubles as bullet maxSpread and as the total fan angle, in degrees, for multi-shot
        /// projectiles.
        /// </summary>
        public float spread;
        /// <summary>
        /// Any value above zero switches to acid-rain mode: volleys spread over the cast and drop
        /// from the sky around the target.
        /// </summary>
        public float rainRadius;
        public float chargeTime;
        /// <summary>
        /// Number of shots per cast; a count of 0 fires nothing.
        /// </summary>
        public int count = 1;
        public bool arc;       // lob each projectile at the target
        /// <summary>
        /// Bullet max distance. The target raycast reaches twice this far.
        /// </summary>
        public float range = 60f;
    }

    /// <summary>Where the host is actually aiming: the crosshair point the camera ray lands on,
    /// not a point down the barrel that a wall steals.</summary>
    internal static class HostAim
    {
        /// <summary>
        /// Raycasts against world geometry only, ignoring triggers. Returns the hit point, or the
        /// point at maxDistance along the ray when nothing is hit.
        /// </summary>
        public static Vector3 Point(Ray aim, float maxDistance)
        {
            return Physics.Raycast(aim, out var hit, maxDistance, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)
                ? hit.point
                : aim.GetPoint(maxDistance);
        }

        /// <summary>Launch velocity from one point to another at a fixed horizontal speed.</summary>
        public static Vector3 Lob(Vector3 from, Vector3 to, float horizontalSpeed = 28f)
        {
            // Flight time is the flat distance over horizontalSpeed, clamped to 0.5–2.5 s. At 56
            // units, t is 2 and the horizontal speed stays 28. At 5 units, t clamps to 0.5, giving
            // 10 u/s. At 100 units, t clamps to 2.5, giving 40 u/s. The vertical part is the
            // initial speed that covers delta.y in t.
            Vector3 delta = to - from;
            Vector3 flat = new Vector3(delta.x, 0f, delta.z);
            float t = Mathf.Clamp(flat.magnitude / horizontalSpeed, 0.5f, 2.5f);
            return flat / t + Vector3.up * Trajectory.CalculateInitialYSpeed(t, delta.y);
        }

        /// <summary>The host's melee hitbox group: its own claw swing first, then any child group.</summary>
        public static HitBoxGroup AnyMeleeGroup(Transform model)
        {
            // Returns null for a missing model, and also when no group exists.
            if (!model) return null;
            HitBoxGroup first = null;
            // Includes inactive children. A group named after the claw swipe or burster bite is
            // returned at once; otherwise the first group found is returned.
            foreach (HitBoxGroup g in model.GetComponentsInChildren<HitBoxGroup>(true))
            {
                if (g.groupName == "ClawSwipeHitBox" || g.groupName == "BursterBiteHitBox") return g;
                if (!first) first = g;
            }
            return first;
        }

        /// <summary>Plays the cosmetic secondary motion on whichever host model carries it.</summary>
        public static void Cosmetic(BaseState state, Transform model, float duration, bool overhead = false)
        {
            // The two components are checked independently, so a model carrying both plays both
            // motions.
            if (!model) return;
            BursterMotion burster = model.GetComponent<BursterMotion>();
            if (burster) burster.PlayBite(duration);
            XenoSecondaryMotion xeno = model.GetComponent<XenoSecondaryMotion>();
            if (xeno)
            {
                if (overhead) xeno.PlayOverhead(duration); else xeno.PlayArmsBack(duration);
            }
        }
    }

    public class HostProjectileState : BaseSkillState
    {
        // One descriptive line per host skill the first time it fires: which projectile - if
        // any - it actually spawns.
        private static readonly HashSet<string> logged = new HashSet<string>();

        private HostProjectileSkillDef def;
        private float duration;
        private float fireTime;
        private int fired;
        private Vector3 target;
        private bool hasTarget;
        private Transform muzzle;
        private GameObject charge;

        public override void OnEnter()
        {
            base.OnEnter();
            // def is null when there is no slot or its skillDef is another type. The state then
            // lasts 0.5 / attackSpeedStat s and fires nothing.
            def = activatorSkillSlot ? activatorSkillSlot.skillDef as HostProjectileSkillDef : null;
            // With chargeTime 1, duration 0.5 and attack speed 2: cast is 0.5, duration 0.75 and
            // fireTime 0.5. Without a charge at the same speed, duration is 0.25 and fireTime
            // 0.0625.
            float cast = def ? def.chargeTime / attackSpeedStat : 0f;
            duration = cast + (def ? def.duration : 0.5f) / attackSpeedStat;
            fireTime = cast > 0f ? cast : duration * 0.25f;
            StartAimMode(duration + 1f, false);
            // Falls back to the Head child. If neither exists, muzzle stays null and the charge
            // glow and projectiles use the aim origin.
            muzzle = FindModelChild("MuzzleMouth") ?? FindModelChild("Head");
            HostAim.Cosmetic(this, GetModelTransform(), duration);
            if (cast > 0f)
            { // a charge: a glow at the muzzle for the wind-up
                Util.PlaySound("Play_greater_wisp_attack", gameObject);
                // def is non-null here because cast > 0 requires it.
                if (def.chargeEffect)
                {
                    charge = UnityEngine.Object.Instantiate(def.chargeEffect, muzzle ? muzzle.position : characterBody.aimOrigin, Quaternion.identity);
                    // Keeps its world position and follows the muzzle. It is destroyed when the
                    // charge resolves or in OnExit.
                    charge.transform.SetParent(muzzle ? muzzle : transform, true);
                }
            }
            else if (def && !string.IsNullOrEmpty(def.sound))
                Util.PlaySound(def.sound, gameObject);
            else
                Util.PlaySound("Play_Hiss1_LXeno", gameObject);
            // Logs only on the authority, the only side that fires.
            if (isAuthority) LogOnce();
        }

        private void LogOnce()
        {
            // Key for the once-only log; slots without a host def are keyed by their own skill
            // name.
            string skill = def ? def.skillName : "(no HostProjectileSkillDef: " + (activatorSkillSlot && activatorSkillSlot.skillDef ? activatorSkillSlot.skillDef.skillName : "none") + ")";
            if (!logged.Add(skill)) return;
            // Reports whether the def fires nothing, bullets or a projectile. For a projectile it
            // names the prefab, says whether its ProjectileController already holds a ghost
            // prefab, and gives its catalog index.
            string fires = !def ? "nothing" :
                def.tracer || !def.projectile ? "bullets (tracer " + (def.tracer ? def.tracer.name : "none") + ")" :
                string.Format("projectile {0} (ghost {1}, catalog index {2})", def.projectile.name,
                              def.projectile.GetComponent<ProjectileController>()?.ghostPrefab ? "direct" : "address",
                              ProjectileCatalog.GetProjectileIndex(def.projectile));
            XenomorphMain.LogInfo("Life Cycle host skill " + skill + ": fires " + fires);
        }

        public override void OnExit()
        {
            if (charge) UnityEngine.Object.Destroy(charge);
            base.OnExit();
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            // Non-authority clients neither fire nor end the state.
            if (!isAuthority) return;
            if (def)
            {
                if (def.rainRadius > 0f)
                { // an acid rain: volleys spaced across the cast, each from its own sky point
                    // With duration 1 and count 4 the interval is 0.2, so volleys land at 0.15,
                    // 0.35, 0.55 and 0.75 s. The while loop catches up several volleys in one tick
                    // if needed, and Mathf.Max guards a count of 0.
                    float interval = duration * 0.8f / Mathf.Max(1, def.count);
                    while (fired < def.count && fixedAge >= duration * 0.15f + fired * interval) Fire(fired++);
                }
                else if (fired == 0 && fixedAge >= fireTime)
                { // the charge resolves: the whole count fires at once
                    // The charge glow is removed as the shots leave.
                    if (charge) UnityEngine.Object.Destroy(charge);
                    for (int i = 0; i < def.count; i++) Fire(i);
                    fired = def.count;
                }
            }
            // The state ends once the duration has passed and every shot is out. With no def it
            // ends on duration alone.
            if (fixedAge >= duration && (!def || fired >= def.count)) outer.SetNextStateToMain();
        }

        private void Fire(int i)
        {
            // All shots in a cast share damage = damageStat × def.damage.
            Ray aim = GetAimRay();
            float dmg = damageStat * def.damage;
            if (!hasTarget)
            { // one target point per cast, taken at the first shot
                // Chosen only on the first shot, so every later rain volley and lob in the cast
                // aims at the same point.
                target = HostAim.Point(aim, def.range * 2f);
                hasTarget = true;
            }
            // One hitscan bullet per shot, spread up to def.spread, at proc coefficient 0.7,
            // credited as secondary damage.
            if (def.tracer || !def.projectile)
            {
                BulletAttack bullets = new BulletAttack
                {
                    owner = gameObject,
                    weapon = gameObject,
                    origin = aim.origin,
                    aimVector = aim.direction,
                    minSpread = 0f,
                    maxSpread = def.spread,
                    bulletCount = 1,
                    damage = dmg,
                    force = def.force,
                    tracerEffectPrefab = def.tracer,
                    isCrit = RollCrit(),
                    radius = 0.4f,
                    smartCollision = true,
                    maxDistance = def.range,
                    procCoefficient = 0.7f,
                    falloffModel = BulletAttack.FalloffModel.DefaultBullet,
                };
                bullets.damageType.damageSource = DamageSource.Secondary;
                bullets.Fire();
            }
            else
            {
                // With no projectile manager the shot is skipped silently.
                if (ProjectileManager.instance == null) return;
                // a little out in front of the muzzle, so the projectile doesn't spawn inside the host
                Vector3 origin = (muzzle ? muzzle.position : aim.origin) + aim.direction * 0.8f;
                // In a fan with spread 30 and count 3, the shots yaw −15, 0 and +15 degrees about
                // world up around the aim; a count of 1 goes straight along it.
                Vector3 fireDir;
                // Stays -1 unless the arc branch replaces it with the lob's launch speed.
                float lob = -1f;
                if (def.rainRadius > 0f)
                { // an acid rain: straight down onto the scatter around the called spot
                    Vector2 scatter = UnityEngine.Random.insideUnitCircle * def.rainRadius;
                    // Each volley starts 20 units above a random point within rainRadius of the
                    // target.
                    origin = target + new Vector3(scatter.x, 20f, scatter.y);
                    fireDir = Vector3.down;
                }
                else if (def.arc)
                {
                    // The lob velocity is split into a facing direction and a speed override, so
                    // the projectile is launched at exactly that velocity.
                    Vector3 toss = HostAim.Lob(origin, target);
                    fireDir = toss.normalized;
                    lob = toss.magnitude;
                }
                else
                {
                    // shots spaced evenly across the spread, centred on the aim
                    fireDir = Quaternion.AngleAxis((def.count > 1 ? Mathf.Lerp(-def.spread * .5f, def.spread * .5f, i / (float)(def.count - 1)) : 0f), Vector3.up) * aim.direction;
                }
                ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                {
                    projectilePrefab = def.projectile,
                    position = origin,
                    rotation = Util.QuaternionSafeLookRotation(fireDir),
                    owner = gameObject,
                    damage = dmg,
                    force = def.force,
                    crit = RollCrit(),
                    speedOverride = lob
                });

                if (i == 0 && def.extraProjectile)
                { // the companion projectile rides the first shot of each cast
                    // Launched from the aim origin rather than the muzzle and lobbed at the shared
                    // target.
                    Vector3 toss = HostAim.Lob(aim.origin, target);
                    ProjectileManager.instance.FireProjectile(def.extraProjectile, aim.origin, Util.QuaternionSafeLookRotation(toss.normalized), gameObject, dmg * .5f, 0f, RollCrit(), DamageColorIndex.Default, null, toss.magnitude);
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.Skill;
        }
    }

    // ---------- Loader: Overhead Slam ----------
    public class HostSlamState : BaseSkillState
    {
        private float duration;
        private bool slammed;

        public override void OnEnter()
        {
            base.OnEnter();
            XenoUtil.DropFromWall(gameObject, isAuthority);
            // At attack speed 1 the slam lasts 0.9 s and lands at 0.495 s (55%).
            duration = 0.9f / attackSpeedStat;
            HostAim.Cosmetic(this, GetModelTransform(), duration, overhead: true);
            Util.PlaySound("Play_beetle_guard_attack2_initial", gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (characterMotor && isAuthority) characterMotor.moveDirection = Vector3.zero; // planted for the slam
            // Every client hears the impact, but only the authority fires the blast. The slammed
            // flag keeps both to once per state.
            if (!slammed && fixedAge >= duration * 0.55f)
            {
                slammed = true;
                Util.PlaySound("Play_beetle_guard_impact", gameObject);
                if (isAuthority) Slam();
            }
            if (isAuthority && fixedAge >= duration) outer.SetNextStateToMain();
        }

        private void Slam()
        {
            Vector3 forward = characterDirection ? characterDirection.forward : transform.forward;
            // Placed ahead of the feet by the body radius plus 1.5 units, so the blast centres in
            // front of the host.
            Vector3 point = characterBody.footPosition + forward * (characterBody.radius + 1.5f);
            // An 8-unit blast of 4.5 × damageStat that stuns for a second. It has no falloff, adds
            // an upward launch and never hits the attacker.
            BlastAttack slam = new BlastAttack
            {
                attacker = gameObject,
                inflictor = gameObject,
                teamIndex = GetTeam(),
                position = point,
                radius = 8f,
                baseDamage = damageStat * 4.5f,
                baseForce = 600f,
                bonusForce = Vector3.up * 1200f,
                crit = RollCrit(),
                damageType = DamageType.Stun1s,
                falloffModel = BlastAttack.FalloffModel.None,
                procCoefficient = 1f,
                attackerFiltering = AttackerFiltering.NeverHitSelf,
            };
            slam.damageType.damageSource = DamageSource.Secondary;
            slam.Fire();
            // Matches the blast radius so the effects line up with the damage area.
            float radius = 8f;

            // the shockwave effects at the impact point
            if (HostFx.LoaderSlam) EffectManager.SpawnEffect(HostFx.LoaderSlam, new EffectData { origin = point, scale = radius }, true);
            if (HostFx.BeetleSlam)
            {
                EffectManager.SpawnEffect(HostFx.BeetleSlam, new EffectData { origin = point, scale = radius }, true);
                // plus a ring of smaller bursts, snapped to the ground
                for (int i = 0; i < 8; i++)
                {
                    // Eight points 45 degrees apart on a circle of radius 8. Each is snapped to
                    // the ground found within 8 units down from 3 above it; if none is found, it
                    // stays at slam height.
                    Vector3 at = point + Quaternion.AngleAxis(i * 360f / 8, Vector3.up) * Vector3.forward * (radius);
                    if (Physics.Raycast(at + Vector3.up * 3f, Vector3.down, out RaycastHit rayHit, 8f, LayerIndex.world.mask, QueryTriggerInteraction.Ignore)) at = rayHit.point;
                    EffectManager.SpawnEffect(HostFx.BeetleSlam, new EffectData { origin = at, scale = radius * .35f }, true);
                }
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }

    // ---------- Beetle: Charging Ram ----------
    public class HostRamState : BaseSkillState
    {
        private Vector3 direction;
        private OverlapAttack attack;

        public override void OnEnter()
        {
            base.OnEnter();
            XenoUtil.DropFromWall(gameObject, isAuthority);
            Util.PlaySound("Play_bison_charge_attack_start", gameObject);
            Util.PlaySound("Play_Hiss1_LXeno", gameObject);
            // Aim is flattened to the horizontal. Aiming straight up or down leaves a near-zero
            // vector, so the body's facing is used instead.
            direction = Vector3.ProjectOnPlane(GetAimRay().direction, Vector3.up).normalized;
            if (direction.sqrMagnitude < 0.01f) direction = characterDirection ? characterDirection.forward : transform.forward;
            Transform model = GetModelTransform();
            HostAim.Cosmetic(this, model, 0.9f);
            // Only the authority builds the attack, and only if some melee group exists. Without
            // one the host still charges but deals no damage.
            if (isAuthority)
            {
                // any melee hitbox group reused as the contact zone
                HitBoxGroup group = HostAim.AnyMeleeGroup(model);
                if (group) attack = new OverlapAttack
                {
                    attacker = gameObject,
                    inflictor = gameObject,
                    teamIndex = GetTeam(),
                    damage = damageStat * 3.5f,
                    procCoefficient = 1f,
                    hitEffectPrefab = XenomorphContent.ClawHitEffect,
                    forceVector = direction * 2500f + Vector3.up * 1200f,
                    pushAwayForce = 1000f,
                    hitBoxGroup = group,
                    isCrit = RollCrit(),
                    damageType = DamageType.Stun1s,
                };
                // attack is null when no group was found, so the damage source is set only on a
                // built attack.
                if (attack != null) attack.damageType.damageSource = DamageSource.Utility;
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (isAuthority)
            {
                if (characterDirection) characterDirection.forward = direction; // the host charges where it points
                // Horizontal speed is 3.2 × move speed and the vertical velocity is kept. A move
                // speed of 7 gives 22.4 u/s.
                if (characterMotor) characterMotor.velocity = new Vector3(direction.x * moveSpeedStat * 3.2f, characterMotor.velocity.y, direction.z * moveSpeedStat * 3.2f);
                // Fire runs on every tick of the charge, and the collision sound plays on any tick
                // where it reports a hit.
                if (attack != null && attack.Fire()) Util.PlaySound("Play_bison_charge_attack_collide", gameObject);
                // Fixed at 0.9 s regardless of attack speed, matching the cosmetic motion length.
                if (fixedAge >= 0.9f) outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            // Cuts all velocity, vertical included, to 30% on the authority.
            if (isAuthority && characterMotor) characterMotor.velocity *= 0.3f; // skid to a stop
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
