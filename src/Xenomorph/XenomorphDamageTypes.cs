using R2API;
using RoR2;

namespace Xenomorph
{
    public static class XenomorphDamageTypes
    {
        /// <summary>
        /// Each field reserves its own damage type when this class is first used.
        /// </summary>
        public static DamageAPI.ModdedDamageType AcidBlood = DamageAPI.ReserveDamageType();
        public static DamageAPI.ModdedDamageType Headbite = DamageAPI.ReserveDamageType();

        public static DotController.DotIndex AcidBloodDotIndex;
    }
}
