/*
 * Static helpers that the states call into. The acid spill, the Body machine climb drop and the
 * Stealth machine multiplier each find what they need from the body and the machines by name. The
 * surface search is used by both the leap and stealth states to decide between clinging and
 * staying on the floor.
 */
using EntityStates;
using RoR2;
using RoR2.Projectile;
using System;
using UnityEngine;
using Xenomorph;

namespace XenomorphSkills.XenomorphStates
{
    //  Helpers shared by the states: acid spill, hitbox lookup and aim, wall handling, sound,
    //  ambush multiplier and surface search.
    internal static class XenoUtil
    {
        #region buffs

        public static bool IsLeakingAcid(CharacterBody body)
        {
            // The mod's acid bleed and the vanilla bleed both count.
            return body && (body.HasBuff(XenomorphContent.AcidBleedBuff) || body.HasBuff(RoR2Content.Buffs.Bleeding));
        }

        //  While leaking acid, drops an acid projectile at the feet every half-second.
        public static void TickAcidSpill(CharacterBody body, bool isAuthority, UnityEngine.GameObject acidBloodPrefab, ref float timer)
        {
            if (!isAuthority || !acidBloodPrefab || !IsLeakingAcid(body))
            {
                return;
            }

            // The caller owns the timer. It counts down only while the body is leaking, and a
            // timer starting at 0 spills on the first leaking tick.
            timer -= Time.fixedDeltaTime;
            if (timer > 0f)
            {
                return;
            }

            timer = 0.5f;
            // The prefab is first passed through LifeCycle.AcidPrefabFor.
            acidBloodPrefab = LifeCycle.AcidPrefabFor(body, acidBloodPrefab);
            Vector3 perturb = UnityEngine.Random.insideUnitSphere * 0.1f;
            // Fired mostly downward with a small random tilt, for half the body's damage and no
            // force.
            ProjectileManager.instance.FireProjectile(acidBloodPrefab, body.footPosition, Util.QuaternionSafeLookRotation((Vector3.down + perturb).normalized), body.gameObject, body.damage * 0.5f, 0f, body.RollCrit(), DamageColorIndex.WeakPoint);
        }

        #endregion
        #region hitbox + rig

        public static HitBoxGroup FindHitBoxGroup(Transform modelTransform, string groupName)
        {
            if (!modelTransform)
            {
                return null;
            }
            // Takes the first group whose name matches exactly; if none does, it logs a warning
            // and returns null.
            HitBoxGroup group = Array.Find(modelTransform.GetComponentsInChildren<HitBoxGroup>(), g => g.groupName == groupName);
            if (!group)
            {
                XenomorphMain.LogWarning("Hitbox group '" + groupName + "' not found on " + modelTransform.name);
            }
            return group;
        }

        //  Turns the aim origin and the hitbox pivot toward the aim point.
        public static void AimHitboxes(CharacterBody body, Ray aimRay, Transform hitboxPivot)
        {
            if (!body)
            {
                return;
            }
            // One unit along the aim from the body's aimOrigin, since a Ray's direction is
            // normalised; the ray's own origin is not used.
            Vector3 aimPoint = aimRay.direction + body.aimOrigin;
            if (body.aimOriginTransform)
            {
                body.aimOriginTransform.LookAt(aimPoint, Vector3.up);
            }
            if (hitboxPivot)
            {
                hitboxPivot.LookAt(aimPoint, Vector3.up);
            }
        }

        #endregion
        #region placement + surfaces + sound

        //  Drops the body out of the climb back to its main state.
        public static void DropFromWall(GameObject bodyObject, bool isAuthority)
        {
            if (!isAuthority || !bodyObject)
            {
                return;
            }
            // Acts only when the Body machine is currently in the climb.
            EntityStateMachine sm = EntityStateMachine.FindByCustomName(bodyObject, "Body");
            if (sm && sm.state is XenoClimbState)
            {
                sm.SetNextStateToMain();
            }
        }

        public static void PlaySound(string soundString, GameObject source)
        {
            if (!string.IsNullOrEmpty(soundString) && source)
            {
                Util.PlaySound(soundString, source);
            }
        }

        //  Double while the stealth machine is hunting or in the ambush window.
        public static float AmbushMultiplier(GameObject bodyObject)
        {
            if (!bodyObject)
            {
                return 1f;
            }
            // This literal must match the name of the stealth machine.
            EntityStateMachine sm = EntityStateMachine.FindByCustomName(bodyObject, "Stealth");
            if (sm && (sm.state is XenoAmbushState || sm.state is XenoStealthState))
            {
                return 2f;
            }
            return 1f;
        }

        //  Nearest world surface around the origin, casting along a 5x5x5 grid of directions.
        //  Surfaces whose normal points up more than maxUpDot are skipped.
        public static bool FindNearestSurface(Vector3 origin, float maxDistance, out Vector3 point, out Vector3 normal, float maxUpDot = 1f)
        {
            point = Vector3.zero;
            normal = Vector3.up;
            float best = float.PositiveInfinity;
            int worldMask = LayerIndex.world.mask;
            // Casts 124 rays, one for every grid offset except zero, so the diagonals are covered
            // as well as the axes.
            for (int x = -2; x <= 2; x++)
            {
                for (int y = -2; y <= 2; y++)
                {
                    for (int z = -2; z <= 2; z++)
                    {
                        if (x == 0 && y == 0 && z == 0)
                        {
                            continue;
                        }
                        RaycastHit hit;
                        // A hit no closer than the best so far is skipped.
                        if (!Physics.Raycast(origin, new Vector3(x, y, z), out hit, maxDistance, worldMask, QueryTriggerInteraction.Ignore) || hit.distance >= best)
                        {
                            continue;
                        }
                        //  Turn the normal toward the origin.
                        Vector3 stickNormal = Vector3.Dot(hit.normal, origin - hit.point) < 0f ? -hit.normal : hit.normal;
                        // The default of 1 accepts every surface; 0.5 would reject any surface
                        // whose normal is within 60 degrees of straight up.
                        if (stickNormal.y <= maxUpDot)
                        {
                            best = hit.distance;
                            point = hit.point;
                            normal = stickNormal;
                        }
                    }
                }
            }
            // Returns false if nothing was hit, with point left at zero and normal at up.
            return best < float.PositiveInfinity;
        }

        #endregion
    }
}
