// Stand-in for R2API, the modding library: a small working replacement of the parts the mod calls.
// DamageAPI keeps modded damage types in the game's DamageTypeCombo, RecalculateStatsAPI hooks the
// game's stat recalculation, DotAPI registers damage over time, LanguageAPI adds tokens, PrefabAPI
// makes prefab copies.
using System;
using System.Linq;
using RoR2;
using RoR2.Projectile;
using UnityEngine;

namespace R2API
{
    public static class DamageAPI
    {
        public enum ModdedDamageType { }

        private static int reserved;

        public static ModdedDamageType ReserveDamageType() => (ModdedDamageType)reserved++;

        public static void AddModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type)
        {
            var types = combo.r2apiModdedDamageTypes ?? new int[0];
            // A fresh array, so copies of the combo made before keep their own set.
            if (!types.Contains((int)type)) combo.r2apiModdedDamageTypes = types.Append((int)type).ToArray();
        }

        public static bool HasModdedDamageType(ref DamageTypeCombo combo, ModdedDamageType type) =>
            combo.r2apiModdedDamageTypes != null && combo.r2apiModdedDamageTypes.Contains((int)type);

        public static void AddModdedDamageType(this DamageInfo info, ModdedDamageType type) => AddModdedDamageType(ref info.damageType, type);
        public static void AddModdedDamageType(this OverlapAttack attack, ModdedDamageType type) => AddModdedDamageType(ref attack.damageType, type);
        public static void AddModdedDamageType(this BlastAttack attack, ModdedDamageType type) => AddModdedDamageType(ref attack.damageType, type);
        public static void AddModdedDamageType(this BulletAttack attack, ModdedDamageType type) => AddModdedDamageType(ref attack.damageType, type);
        public static void AddModdedDamageType(this ProjectileDamage damage, ModdedDamageType type) => AddModdedDamageType(ref damage.damageType, type);
        public static bool HasModdedDamageType(this DamageInfo info, ModdedDamageType type) => info != null && HasModdedDamageType(ref info.damageType, type);
    }

    public static class RecalculateStatsAPI
    {
        public class StatHookEventArgs
        {
            public float baseHealthAdd, healthMultAdd, baseRegenAdd, regenMultAdd, baseMoveSpeedAdd, moveSpeedMultAdd, moveSpeedReductionMultAdd;
            public float baseJumpPowerAdd, jumpPowerMultAdd, baseDamageAdd, damageMultAdd, baseAttackSpeedAdd, attackSpeedMultAdd, critAdd, armorAdd;
        }

        public delegate void StatHookEventHandler(CharacterBody sender, StatHookEventArgs args);

        private static StatHookEventHandler handlers;
        private static bool hooked;

        public static event StatHookEventHandler GetStatCoefficients
        {
            add
            {
                handlers += value;
                if (!hooked)
                {
                    hooked = true;
                    CharacterBody.onRecalculateStats += Apply;
                }
            }
            remove => handlers -= value;
        }

        // Runs after the game has worked out the body's stats and scales them by what the handlers add.
        private static void Apply(CharacterBody body)
        {
            var args = new StatHookEventArgs();
            foreach (StatHookEventHandler handler in handlers?.GetInvocationList() ?? new Delegate[0])
            {
                try { handler(body, args); }
                catch (Exception e) { Debug.LogError(e); }
            }
            // Real R2API adds these values inside the game's own stat calculation. This stub
            // applies them once, to stats that are already finished: a body with 100 max health,
            // baseHealthAdd 20 and healthMultAdd 0.5 ends at (100 + 20) × 1.5 = 180.
            body.SetStats(
                (body.maxHealth + args.baseHealthAdd) * (1f + args.healthMultAdd),
                (body.regen + args.baseRegenAdd) * (1f + args.regenMultAdd),
                (body.moveSpeed + args.baseMoveSpeedAdd) * (1f + args.moveSpeedMultAdd) / (1f + args.moveSpeedReductionMultAdd),
                (body.jumpPower + args.baseJumpPowerAdd) * (1f + args.jumpPowerMultAdd),
                (body.damage + args.baseDamageAdd) * (1f + args.damageMultAdd),
                (body.attackSpeed + args.baseAttackSpeedAdd) * (1f + args.attackSpeedMultAdd),
                body.crit + args.critAdd,
                body.armor + args.armorAdd);
        }
    }

    public static class DotAPI
    {
        public static DotController.DotIndex RegisterDotDef(float interval, float damageCoefficient, DamageColorIndex colorIndex, BuffDef associatedBuff) =>
            DotController.RegisterDot(new DotController.DotDef { interval = interval, damageCoefficient = damageCoefficient, damageColorIndex = colorIndex, associatedBuff = associatedBuff });
    }

    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.SetString(key, value);
    }

    public static class PrefabAPI
    {
        // A copy of the prefab that is itself a prefab: outside the scene, its scripts asleep.
        public static GameObject InstantiateClone(GameObject g, string nameToSet, bool registerNetwork = true)
        {
            // registerNetwork is ignored, so the clone is never registered for networking. Real
            // R2API does that registration when the flag is true, which is the default.
            var clone = PlayerLoop.AsAsset(() => UnityEngine.Object.Instantiate(g));
            clone.name = nameToSet;
            return clone;
        }
    }
}
