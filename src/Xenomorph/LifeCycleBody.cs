/*
 * Runs a body's life cycle from Unity callbacks. Awake records the spawn time. Start caches the
 * model and then either queues server work for facehugger and chestburster forms or plays the
 * intro burst. Each Update retries the host look and skills until they apply or time out.
 * FixedUpdate runs the queued server work once, then swaps the special skill to the evolve skill
 * while progress buffs meet the form's threshold. OnDestroy leaves the cached model behind as a
 * ragdoll.
 */
using System;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace Xenomorph
{
    // Attached to life cycle bodies so they can apply their host look, evolve, and play the intro
    // burst once control of the body arrives.
    internal class LifeCycleBody : MonoBehaviour
    {
        /// <summary>
        /// Picks the host skills and look, the evolve threshold and the path Start takes; a Queen
        /// never gets the evolve override.
        /// </summary>
        public LifeCycle.Form form;

        // used as the secondary slot when the host body has none of its own
        public GenericSkill spareSecondary;

        private CharacterBody body;
        /// <summary>
        /// Whether the evolve override is set now, so FixedUpdate only sets or unsets it when the
        /// wanted state changes.
        /// </summary>
        private bool evolveOverride;
        /// <summary>
        /// Set once the host is applied or given up on, which stops TryApplyHost from doing any
        /// more work.
        /// </summary>
        private bool hostApplied;
        /// <summary>
        /// This and pendingFacehuggerStart are set in Start on the server and consumed once by the
        /// next FixedUpdate.
        /// </summary>
        private bool pendingBurst;
        private float spawnTime;
        private bool pendingFacehuggerStart;
        /// <summary>
        /// Stops one key press from sending more than one debug evolve.
        /// </summary>
        private bool debugEvolveSent;
        /// <summary>
        /// Cached in Start; null when the body or its model locator is missing, which also turns
        /// OnDestroy into a no-op.
        /// </summary>
        private Transform model;
        private void Awake()
        {
            body = GetComponent<CharacterBody>();
            spawnTime = Time.time;
        }

        private void TryApplyHost()
        {
            // Reads the host no sooner than 0.2 seconds after Awake: a body awoken at t=10 first
            // tries at t=10.2.
            if (hostApplied || !body || Time.time - spawnTime < 0.2f) return;
            LifeCycle.Host kind = LifeCycle.HostKind(body);
            // A host read as None is retried each frame for up to 6 seconds. After that the body
            // keeps its own look and skills.
            if (kind == LifeCycle.Host.None)
            {
                if (Time.time - spawnTime > 6f) hostApplied = true;
                return;
            }
            hostApplied = true;

            // A failed look change is only logged, and the skill overrides below still run.
            try { LifeCycle.ApplyHostLook(body, model, kind, form); }
            catch (Exception e) { XenomorphMain.LogWarning("Life Cycle: host look failed: " + e.Message); }

            LifeCycle.HostSkills skills = LifeCycle.SkillsFor(kind, form);
            SkillLocator skillLocator = body.skillLocator;
            if (body.hasEffectiveAuthority)
            {
                XenomorphMain.LogInfo(string.Format("Life Cycle: host {0} on {1}: secondary {2}, ", kind, form, skills.secondary ? skills.secondary.skillName : "-")
                                      + "utility " + (skills.utility ? skills.utility.skillName : "-") + ", special " + (skills.special ? skills.special.skillName : "-"));
            }
            if (!skillLocator) return;
            if (skills.secondary)
            {
                // With no secondary slot of its own, the body gets the spare one so that a host
                // secondary can still be granted.
                if (!skillLocator.secondary && spareSecondary) skillLocator.secondary = spareSecondary;
                if (skillLocator.secondary) skillLocator.secondary.SetSkillOverride(this, skills.secondary, GenericSkill.SkillOverridePriority.Upgrade);
            }
            if (skills.utility && skillLocator.utility) skillLocator.utility.SetSkillOverride(this, skills.utility, GenericSkill.SkillOverridePriority.Upgrade);
            if (skills.special && skillLocator.special) skillLocator.special.SetSkillOverride(this, skills.special, GenericSkill.SkillOverridePriority.Upgrade);
        }

        private void Start()
        {
            model = body && body.modelLocator ? body.modelLocator.modelTransform : null;
            // Only the server queues the pending burst, which FixedUpdate then finishes.
            if (form == LifeCycle.Form.Facehugger && NetworkServer.active && LifeCycle.HasPendingBurst(body.master))
            {
                pendingBurst = true;
            }
            if (form != LifeCycle.Form.Chestburster) return;
            // On the first stage (stageClearCount 0), a chestburster that wants the facehugger
            // start is marked as played, so the intro never also runs for it, and the server
            // queues that start. Otherwise TryPlay decides, and it also refuses after the first
            // stage.
            if (LifeCycle.WantsFacehuggerStart(body) && Run.instance && Run.instance.stageClearCount == 0)
            {
                LifeCycleBurst.MarkPlayed(body.master);
                if (NetworkServer.active) pendingFacehuggerStart = true;
            }
            else
            {
                LifeCycleBurst.TryPlay(body);
            }
        }

        private void Update()
        {
            TryApplyHost();
            // The hotkey works only with the config option on, where this instance is both the
            // server and the body's authority.
            if (!XenomorphMain.DebugEvolveHotkey.Value || debugEvolveSent || !body || !body.hasEffectiveAuthority || !NetworkServer.active) return;
            // either physical control and shift key
            bool ctrl = Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl);
            bool shift = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            if (ctrl && shift && Input.GetKeyDown(KeyCode.R))
            {
                // Marked before the call so that holding the keys sends once; for a Queen the mark
                // is cleared again right away.
                debugEvolveSent = true;
                LifeCycle.DebugEvolveServer(body);
                if (form == LifeCycle.Form.Queen) debugEvolveSent = false;
            }
        }

        // The old form is detached and ragdolled instead of vanishing with the body.
        private void OnDestroy()
        {
            // Only a living body with a cached model sheds its form.
            if (!model || !body || !body.healthComponent || !body.healthComponent.alive) return;
            // Skipped while the scene is unloading.
            if (!gameObject.scene.isLoaded) return;
            try
            {
                RagdollController ragdoll = model.GetComponent<RagdollController>();
                if (!ragdoll)
                {
                    Destroy(model.gameObject);
                    return;
                }
                // Unparented with its world position kept, so it outlives the body's object.
                model.SetParent(null, true);
                XenomorphModelSetup.FreezeSpringBones(model);
                // Burster and facehugger motion scripts are turned off so they stop moving the
                // ragdolled model.
                foreach (MonoBehaviour monoBehaviour in model.GetComponents<MonoBehaviour>())
                {
                    if (monoBehaviour is BursterMotion || monoBehaviour is FacehuggerMotion)
                    {
                        monoBehaviour.enabled = false;
                    }
                }
                HurtBoxGroup hurtBoxGroup = model.GetComponent<HurtBoxGroup>();
                // Raising the deactivator counter turns off the shed model's hurt boxes.
                if (hurtBoxGroup) hurtBoxGroup.hurtBoxesDeactivatorCounter += 1;
                // Pushed 2 units up and 1.5 backward from its facing, then removed after 25
                // seconds.
                ragdoll.BeginRagdoll(Vector3.up * 2f + model.forward * -1.5f);
                Destroy(model.gameObject, 25f);
            }
            catch (Exception e)
            {
                XenomorphMain.LogWarning("Life Cycle: shedding the old form failed, removing it: " + e.Message);
                if (model) Destroy(model.gameObject);
            }
        }

        private void FixedUpdate()
        {
            // A finished pending burst ends this tick, so the evolve check waits until the next
            // one.
            if (pendingBurst)
            {
                pendingBurst = false;
                if (body) { LifeCycle.FinishPendingBurstServer(body); return; }
            }
            if (pendingFacehuggerStart)
            {
                pendingFacehuggerStart = false;
                // A successful facehugger start ends the tick; a failed one falls through to the
                // evolve check.
                if (body && LifeCycle.TryFacehuggerStartServer(body)) return;
            }
            if (!body || !body.hasEffectiveAuthority || !body.skillLocator || !body.skillLocator.special) return;
            if (!body.master || !body.master.playerCharacterMasterController) return;
            // With a threshold of 5, four progress buffs leave the special alone and a fifth sets
            // the override. Dropping back below 5 unsets it.
            bool want = form != LifeCycle.Form.Queen
                        && body.GetBuffCount(LifeCycle.ProgressBuff) >= LifeCycle.Threshold(form);
            if (want == evolveOverride) return;
            evolveOverride = want;
            if (want)
            {
                // The override is keyed by this component, so the unset below removes only this
                // one.
                body.skillLocator.special.SetSkillOverride(this, LifeCycle.EvolveSkill, GenericSkill.SkillOverridePriority.Replacement);
            }
            else
            {
                body.skillLocator.special.UnsetSkillOverride(this, LifeCycle.EvolveSkill, GenericSkill.SkillOverridePriority.Replacement);
            }
        }
    }
}
