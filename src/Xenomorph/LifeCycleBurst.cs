/*
 * Plays the intro only for player masters on the first stage, at most once per master per run.
 * MarkPlayed and TryPlay share one set of masters that is emptied whenever Run.instance differs
 * from the stored run. Marking a master first makes TryPlay skip it. Play spawns a cached Commando
 * model copy behind the body, strips its hurt boxes and ragdolls it. It then spawns acid, plays a
 * sound, and makes the body hop if this instance has authority over it.
 */
using RoR2;
using System.Collections.Generic;
using UnityEngine;

namespace Xenomorph
{
    // The intro burst: a Commando model is flung off as a ragdoll with an acid splash. Plays once per
    // player per run, on the first stage.
    internal static class LifeCycleBurst
    {
        /// <summary>
        /// The run that the played set belongs to; a different Run.instance empties the set.
        /// </summary>
        private static Run playedRun;
        public static void MarkPlayed(CharacterMaster master)
        {
            if (!master || !Run.instance) return;
            if (playedRun != Run.instance)
            {
                played.Clear();
                playedRun = Run.instance;
            }
            // Unlike TryPlay, this marks any master, not only player-controlled ones.
            played.Add(master);
        }

        public static void TryPlay(CharacterBody body)
        {
            if (!body || !Run.instance || Run.instance.stageClearCount > 0) return;
            CharacterMaster master = body.master;
            if (!master || !master.playerCharacterMasterController) return;
            if (playedRun != Run.instance)
            {
                played.Clear();
                playedRun = Run.instance;
            }
            // HashSet.Add returns false for a master that is already present, so a second call in
            // the same run stops here.
            if (!played.Add(master)) return;
            // A failed Play is only logged, and the master stays marked, so it is not retried.
            try { Play(body); }
            catch (System.Exception e) { XenomorphMain.LogWarning("Life Cycle: burst intro failed (cosmetic only): " + e.Message); }
        }

        private static readonly HashSet<CharacterMaster> played = new HashSet<CharacterMaster>();
        /// <summary>
        /// Cached after the first successful load. If the prefab or its model is missing, it stays
        /// null and the load is tried again on the next call.
        /// </summary>
        private static GameObject commandoModel;
        private static void Play(CharacterBody body)
        {
            if (!commandoModel)
            {
                GameObject commando = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterBodies/CommandoBody");
                ModelLocator locator = commando ? commando.GetComponent<ModelLocator>() : null;
                commandoModel = locator && locator.modelTransform ? locator.modelTransform.gameObject : null;
            }

            Vector3 position = body.footPosition;
            // Uses the body's yaw plus 180 degrees, so the copy faces the other way.
            Quaternion rotation = Quaternion.Euler(0f, body.gameObject.transform.eulerAngles.y + 180f, 0f);
            if (commandoModel)
            {
                GameObject instance = Object.Instantiate<GameObject>(commandoModel, position, rotation);
                // The true argument also reaches hurt boxes on inactive children, and each
                // collider goes with its hurt box.
                foreach (HurtBox hurtBox in instance.GetComponentsInChildren<HurtBox>(true))
                {
                    Collider collider = hurtBox.GetComponent<Collider>();
                    if (collider) Object.Destroy(collider);
                    Object.Destroy(hurtBox);
                }
                HurtBoxGroup hurtBoxGroup = instance.GetComponent<HurtBoxGroup>();
                if (hurtBoxGroup) Object.Destroy(hurtBoxGroup);
                CharacterModel characterModel = instance.GetComponent<CharacterModel>();
                if (characterModel) characterModel.body = null;

                Animator animator = instance.GetComponent<Animator>();
                RagdollController ragdoll = instance.GetComponent<RagdollController>();
                if (ragdoll)
                {
                    // The animator is turned off before ragdolling. The impulse is 300 backward
                    // along the body's facing plus 200 up.
                    if (animator) animator.enabled = false;
                    ragdoll.BeginRagdoll(body.gameObject.transform.forward * -300f + Vector3.up * 200f);
                }
                Object.Destroy(instance, 60f);
            }

            if (XenomorphContent.AcidImpactEffect)
            {
                EffectManager.SpawnEffect(XenomorphContent.AcidImpactEffect, new EffectData
                {
                    origin = position + Vector3.up * 0.8f,
                    scale = 3f
                }, false);
            }
            Util.PlaySound("Play_pain_LXeno", body.gameObject);

            // a small hop forward out of the burst
            if (body.hasEffectiveAuthority && body.characterMotor)
            {
                // The body is ungrounded for 0.1 seconds before the hop of 4 forward and 9 up is
                // set.
                body.characterMotor.Motor.ForceUnground(0.1f);
                body.characterMotor.velocity = body.gameObject.transform.forward * 4f + Vector3.up * 9f;
            }
        }
    }
}
