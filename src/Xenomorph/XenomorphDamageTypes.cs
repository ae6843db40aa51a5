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

        // Registers the acid burn under its bleed buff, and sets it burning wherever damage that
        // carries AcidBlood lands.
        public static void RegisterAcidDot(BuffDef acidBleedBuff)
        {
            // A tick every half second for 20% of the attacker's damage, 4 s per hit.
            AcidBloodDotIndex = DotAPI.RegisterDotDef(0.5f, 0.2f, DamageColorIndex.Poison, acidBleedBuff);
            GlobalEventManager.onServerDamageDealt += report =>
            {
                // The burn's own ticks carry no AcidBlood, so they never start another.
                if (report.victimBody && report.damageInfo.HasModdedDamageType(AcidBlood))
                {
                    DotController.InflictDot(report.victimBody.gameObject, report.attacker, AcidBloodDotIndex, 4f);
                }
            };
        }
    }
}
