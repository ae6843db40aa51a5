/*
 * An entry state that plays the spawn clip stretched over duration, and hands off to the main
 * state once duration has passed on the authority. On the server, OnEnter adds HiddenInvincibility
 * and OnExit removes it under the same check, so the buff count stays paired. The aim weight is
 * set to 0 on entry and back to 1 on exit.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace XenomorphSkills.XenomorphStates
{
    public class SpawnState : BaseState
    {
        [SerializeField]
        public float duration = 2f;

        private Animator animator;

        public override void OnEnter()
        {
            base.OnEnter();
            this.animator = GetModelAnimator();
            if (NetworkServer.active)
            {
                base.characterBody.AddBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            // The duration is passed along with the playback-rate parameter so that the clip lasts
            // for the whole state.
            PlayAnimation("Body", "Spawn", "Spawn.playbackRate", this.duration, 0f);
            // 0 AimWeight on entry so the aim layer does not fight the clip.
            if (animator)
            {
                animator.SetFloat(AnimationParameters.aimWeight, 0f);
            }
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();

            if (animator)
            {
                // This is set on every tick, not just once on entry.
                animator.SetBool("inCombat", true);
            }

            if (base.fixedAge >= this.duration && base.isAuthority)
            {
                this.outer.SetNextStateToMain();
            }
        }

        public override void OnExit()
        {
            if (animator)
            {
                animator.SetFloat(AnimationParameters.aimWeight, 1f);
            }
            if (NetworkServer.active)
            {
                base.characterBody.RemoveBuff(RoR2Content.Buffs.HiddenInvincibility);
            }
            base.OnExit();
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return (InterruptPriority)9;
        }
    }
}
