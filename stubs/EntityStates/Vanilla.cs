// Stand-in for the vanilla entity states whose values the mod borrows. The game stand-in fills the
// effects and sounds when its content loads.
using UnityEngine;

namespace EntityStates.Bandit2
{
    public class StealthMode : BaseState
    {
        public static string enterStealthSound;
        public static string exitStealthSound;
        public static GameObject smokeBombEffectPrefab;
    }
}

namespace EntityStates.Merc
{
    public class WhirlwindBase : BaseState
    {
        public static string attackSoundString;
        public static GameObject swingEffectPrefab;
    }
}

namespace EntityStates.JellyfishMonster
{
    public class JellyNova : BaseState
    {
        public static GameObject novaEffectPrefab;
    }
}

namespace EntityStates.VagrantMonster
{
    // Named by a using in the mod; nothing of it is called.
    public class ChargeMegaNova : BaseState { }
}

namespace EntityStates.LunarWisp
{
    // Named by a using in the mod; nothing of it is called.
    public class FireLunarGuns : BaseState { }
}
