/*
 * On the server, it adds a 1.5 s timed ambush buff when the content buff exists. The hiss plays on
 * every instance, and the authority leaves after the same 1.5 s, so the buff and the state end
 * together.
 */
using EntityStates;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xenomorph;

namespace XenomorphSkills.XenomorphStates
{
    //  A short window after leaving the hunt: grants the ambush buff and returns to main after 1.5 seconds.
    public class XenoAmbushState : BaseState
    {
        public override void OnEnter()
        {
            base.OnEnter();
            if (NetworkServer.active && base.characterBody && XenomorphContent.AmbushBuff)
            {
                // The buff runs on its own timer, so it lapses even if the state is interrupted.
                base.characterBody.AddTimedBuff(XenomorphContent.AmbushBuff, 1.5f);
            }
            Util.PlaySound("Play_Hiss1_LXeno", base.gameObject);
        }

        public override void FixedUpdate()
        {
            base.FixedUpdate();
            if (base.isAuthority && base.fixedAge >= 1.5f)
            {
                this.outer.SetNextStateToMain();
            }
        }

        public override InterruptPriority GetMinimumInterruptPriority()
        {
            return InterruptPriority.PrioritySkill;
        }
    }
}
