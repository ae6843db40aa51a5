// Stand-in for the game's projectiles: firing (ProjectileManager), flight (ProjectileSimple sets the
// rigidbody's velocity, which the physics step moves), impact (ProjectileImpactExplosion: a blast
// and its child projectiles; ProjectileSingleTargetImpact), lingering zones (ProjectileDotZone) and
// the catalog.
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace RoR2.Projectile
{
    public struct FireProjectileInfo
    {
        public GameObject projectilePrefab;
        public Vector3 position;
        public Quaternion rotation;
        public GameObject owner;
        public GameObject target;
        public float damage;
        public float force;
        public bool crit;
        public DamageColorIndex damageColorIndex;
        public float speedOverride;
        public float fuseOverride;
        public DamageTypeCombo? damageTypeOverride;
    }

    public class ProjectileManager : MonoBehaviour
    {
        private static ProjectileManager instanceValue;
        public static ProjectileManager instance => instanceValue ? instanceValue : instanceValue = PlayerLoop.AsAsset(() => new GameObject("ProjectileManager").AddComponent<ProjectileManager>());

        public void FireProjectile(GameObject prefab, Vector3 position, Quaternion rotation, GameObject owner, float damage, float force, bool crit,
            DamageColorIndex damageColorIndex = DamageColorIndex.Default, GameObject target = null, float speedOverride = -1f) =>
            FireProjectile(new FireProjectileInfo
            {
                projectilePrefab = prefab, position = position, rotation = rotation, owner = owner, damage = damage, force = force,
                crit = crit, damageColorIndex = damageColorIndex, target = target, speedOverride = speedOverride, fuseOverride = -1f
            });

        /// <summary>
        /// The target and fuseOverride fields are ignored in this stub, unlike the game, which
        /// hands the target to the projectile and can use fuseOverride as the explosion's fuse.
        /// </summary>
        public void FireProjectile(FireProjectileInfo info)
        {
            if (!info.projectilePrefab) return;
            // The projectile is only instantiated locally here, unlike the game, which spawns
            // fired projectiles over the network from the server.
            var go = Object.Instantiate(info.projectilePrefab, info.position, info.rotation);
            var controller = go.GetComponent<ProjectileController>();
            if (controller)
            {
                controller.owner = info.owner;
                controller.teamIndex = TeamComponent.GetObjectTeam(info.owner);
            }
            var damage = go.GetComponent<ProjectileDamage>();
            if (damage)
            {
                damage.damage = info.damage;
                damage.force = info.force;
                damage.crit = info.crit;
                damage.damageColorIndex = info.damageColorIndex;
                if (info.damageTypeOverride.HasValue) damage.damageType = info.damageTypeOverride.Value;
            }
            var simple = go.GetComponent<ProjectileSimple>();
            if (simple && info.speedOverride > 0f) simple.desiredForwardSpeed = info.speedOverride;
        }
    }

    public class ProjectileController : MonoBehaviour
    {
        public GameObject ghostPrefab;
        public float procCoefficient = 1f;
        public GameObject owner { get; set; }
        public TeamIndex teamIndex { get; set; } = TeamIndex.None;
        public static IEnumerable<ProjectileController> Live => Object.FindObjectsOfType<ProjectileController>();

        // The first enemy hurt box within radius of the path from the point along the step, if any,
        // and the point of the path nearest it.
        internal HurtBox FindEnemy(Vector3 from, Vector3 step, float radius, out Vector3 point)
        {
            Vector3 Near(Vector3 p) => from + step * Mathf.Clamp01(Vector3.Dot(p - from, step) / Mathf.Max(step.sqrMagnitude, 1e-6f));
            var first = HurtBox.All.Where(h => h.healthComponent.gameObject != owner && FriendlyFireManager.ShouldDirectHitProceed(h.healthComponent, teamIndex))
                .Select(h => (h, at: Near(h.collider ? h.collider.bounds.center : h.transform.position)))
                .Where(p => p.h.Within(p.at, radius)).OrderBy(p => (p.at - from).sqrMagnitude).FirstOrDefault();
            point = first.at;
            return first.h;
        }
    }

    public class ProjectileDamage : MonoBehaviour
    {
        public float damage;
        public bool crit;
        public float force;
        public DamageColorIndex damageColorIndex;
        public DamageTypeCombo damageType;
    }

    public class ProjectileSimple : MonoBehaviour
    {
        public float desiredForwardSpeed = 20f;
        public float lifetime = 5f;
        private float age;
        private bool launched;

        // Sets the rigidbody's velocity once; the physics step moves it. Each step checks the path
        // that step sweeps (gravity, then the velocity): an enemy within reach of it before the world
        // geometry it meets, else that geometry.
        private void FixedUpdate()
        {
            var body = GetComponent<Rigidbody>();
            if (!launched)
            {
                launched = true;
                body.velocity = transform.forward * desiredForwardSpeed;
            }
            var step = (body.useGravity ? body.velocity + Physics.gravity * Time.fixedDeltaTime : body.velocity) * Time.fixedDeltaTime;
            var impact = GetComponent<IProjectileImpactBehavior>();
            // Hits are found by casting along each physics step's path, unlike the game, where
            // impacts come from the projectile's own collisions.
            bool world = Physics.Raycast(transform.position, step.normalized, out var hit, step.magnitude, LayerIndex.world.mask, QueryTriggerInteraction.Ignore);
            var enemy = GetComponent<ProjectileController>().FindEnemy(transform.position, world ? hit.point - transform.position : step, 0.5f, out var point);
            if (enemy && impact != null) { impact.OnProjectileImpact(point, enemy); return; }
            if (world)
            {
                transform.position = hit.point;
                if (impact != null) { impact.OnProjectileImpact(hit.point, null); return; }
                body.velocity = Vector3.zero;
            }
            age += Time.fixedDeltaTime;
            if (age >= lifetime && impact == null) Destroy(gameObject);
        }
    }

    public interface IProjectileImpactBehavior
    {
        /// <summary>
        /// The game's version of this callback takes a single ProjectileImpactInfo (collider, point
        /// and normal) instead of a point and a hurt box.
        /// </summary>
        void OnProjectileImpact(Vector3 point, HurtBox hurtBox);
    }

    internal static class ProjectileDamageHelper
    {
        public static DamageInfo Info(GameObject projectile, Vector3 point, float coefficient)
        {
            var controller = projectile.GetComponent<ProjectileController>();
            var damage = projectile.GetComponent<ProjectileDamage>();
            return new DamageInfo
            {
                attacker = controller ? controller.owner : null, inflictor = projectile, position = point,
                damage = damage ? damage.damage * coefficient : 0f, crit = damage && damage.crit, damageType = damage ? damage.damageType : default,
                damageColorIndex = damage ? damage.damageColorIndex : default, procCoefficient = controller ? controller.procCoefficient : 1f,
                force = damage ? projectile.transform.forward * damage.force : Vector3.zero
            };
        }
    }

    public class ProjectileSingleTargetImpact : MonoBehaviour, IProjectileImpactBehavior
    {
        public GameObject impactEffect;

        public void OnProjectileImpact(Vector3 point, HurtBox hurtBox)
        {
            if (hurtBox) hurtBox.healthComponent.TakeDamage(ProjectileDamageHelper.Info(gameObject, point, 1f));
            if (impactEffect) EffectManager.SimpleImpactEffect(impactEffect, point, Vector3.up, true);
            Destroy(gameObject);
        }
    }

    public class ProjectileImpactExplosion : MonoBehaviour, IProjectileImpactBehavior
    {
        public float blastRadius = 5f;
        public float blastDamageCoefficient = 1f;
        public float blastProcCoefficient = 1f;
        public BlastAttack.FalloffModel falloffModel = BlastAttack.FalloffModel.Linear;
        public GameObject impactEffect;
        public GameObject childrenProjectilePrefab;
        public int childrenCount = 1;
        public float childrenDamageCoefficient = 1f;
        public bool fireChildren = true;
        public float lifetime = 10f;
        public bool destroyOnEnemy = true;
        public bool destroyOnWorld = true;
        private float age;
        private bool exploded;

        public void OnProjectileImpact(Vector3 point, HurtBox hurtBox)
        {
            if (hurtBox ? destroyOnEnemy : destroyOnWorld) Detonate(point);
        }

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            if (age >= lifetime) Detonate(transform.position);
        }

        private void Detonate(Vector3 point)
        {
            if (exploded) return;
            exploded = true;
            var info = ProjectileDamageHelper.Info(gameObject, point, blastDamageCoefficient);
            var controller = GetComponent<ProjectileController>();
            new BlastAttack
            {
                attacker = info.attacker, inflictor = gameObject, teamIndex = controller ? controller.teamIndex : TeamIndex.None,
                position = point, radius = blastRadius, baseDamage = info.damage, baseForce = info.force.magnitude, crit = info.crit,
                damageType = info.damageType, damageColorIndex = info.damageColorIndex, falloffModel = falloffModel,
                procCoefficient = blastProcCoefficient, attackerFiltering = AttackerFiltering.NeverHitSelf
            }.Fire();
            if (impactEffect) EffectManager.SpawnEffect(impactEffect, new EffectData { origin = point, scale = blastRadius }, true);
            if (childrenProjectilePrefab && fireChildren)
            {
                var damage = GetComponent<ProjectileDamage>();
                for (int i = 0; i < childrenCount; i++)
                {
                    ProjectileManager.instance.FireProjectile(new FireProjectileInfo
                    {
                        projectilePrefab = childrenProjectilePrefab, position = point, rotation = Quaternion.identity,
                        owner = controller ? controller.owner : null, damage = (damage ? damage.damage : 0f) * childrenDamageCoefficient,
                        crit = damage && damage.crit, damageTypeOverride = damage ? damage.damageType : (DamageTypeCombo?)null, speedOverride = -1f
                    });
                }
            }
            Destroy(gameObject);
        }
    }

    // A lingering zone that hurts enemies inside it a few times a second.
    public class ProjectileDotZone : MonoBehaviour
    {
        public float damageCoefficient = 1f;
        public float overlapProcCoefficient = 1f;
        public float fireFrequency = 4f;
        public float lifetime = 5f;
        public float radius = 1.5f;
        private float age, timer;

        private void FixedUpdate()
        {
            age += Time.fixedDeltaTime;
            timer -= Time.fixedDeltaTime;
            if (timer <= 0f)
            {
                timer = 1f / Mathf.Max(0.01f, fireFrequency);
                var controller = GetComponent<ProjectileController>();
                float reach = radius * Mathf.Max(transform.lossyScale.x, transform.lossyScale.z);
                foreach (var hurtBox in HurtBox.All.ToList())
                {
                    if (controller && (hurtBox.healthComponent.gameObject == controller.owner || !FriendlyFireManager.ShouldDirectHitProceed(hurtBox.healthComponent, controller.teamIndex))) continue;
                    if (!hurtBox.Within(transform.position, reach)) continue;
                    var info = ProjectileDamageHelper.Info(gameObject, hurtBox.transform.position, damageCoefficient / Mathf.Max(0.01f, fireFrequency));
                    info.procCoefficient = overlapProcCoefficient;
                    info.force = Vector3.zero;
                    hurtBox.healthComponent.TakeDamage(info);
                }
            }
            if (age >= lifetime) Destroy(gameObject);
        }
    }

    public static class ProjectileCatalog
    {
        private static GameObject[] prefabs = new GameObject[0];
        public static void SetProjectilePrefabs(GameObject[] all) => prefabs = all;
        public static int GetProjectileIndex(GameObject prefab) => System.Array.IndexOf(prefabs, prefab);
    }
}
