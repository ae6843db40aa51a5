using EntityStates;
using UnityEngine;

namespace XenomorphSkills.XenomorphStates
{
    /// <summary>
    /// Empty base that adds nothing to BaseState.
    /// </summary>
    public class XenoTailBaseState : BaseState
    {
    }
}
