/*
 * Defines two extra Xenomorph skills and registers them. Create builds each SkillDef through
 * NewSkill and registers its name and description tokens with LanguageAPI. It then appends each
 * skill as a new variant of the secondary or utility family passed in. Ambush activates on an
 * entity state machine named "Stealth", so bodies using it need AddStealthMachine, which adds that
 * machine and appends it to the NetworkStateMachine's array by reflection. ToSprite converts
 * textures into the icon sprites Create expects. TailSweep and Ambush stay null until Create runs.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using EntityStates;
using R2API;
using RoR2;
using RoR2.Networking;
using RoR2.Skills;
using UnityEngine;

namespace Xenomorph
{
    // The Xenomorph's two alt skills: Tail Sweep and Ambush.
    internal static class XenomorphAltSkills
    {
        /// <summary>
        /// Tokens take the form prefix + key + "_NAME" or "_DESCRIPTION", for example
        /// LIAMXENOMORPH_XENOMORPH_SECONDARY_SWEEP_NAME.
        /// </summary>
        private const string TokenPrefix = "LIAMXENOMORPH_XENOMORPH_";

        public static SkillDef TailSweep { get; private set; }
        public static SkillDef Ambush { get; private set; }

        // Stealth needs its own entity state machine, and it must also be added to the
        // NetworkStateMachine's list or its state changes never replicate.
        public static void AddStealthMachine(GameObject body)
        {
            EntityStateMachine stealth = body.AddComponent<EntityStateMachine>();
            stealth.customName = "Stealth";
            // Idle is both the starting state and the main state the machine falls back to, so it
            // sits idle until Ambush sets a state on it.
            stealth.initialStateType = new SerializableEntityStateType(typeof(Idle));
            stealth.mainStateType = new SerializableEntityStateType(typeof(Idle));

            NetworkStateMachine net = body.GetComponent<NetworkStateMachine>();
            // Looked up with both public and non-public flags so the field is found whatever its
            // access level.
            FieldInfo stateMachinesField = typeof(NetworkStateMachine).GetField("stateMachines",
                BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
            if (net && stateMachinesField != null)
            {
                // A null array counts as empty. The enlarged copy is written back as a new array,
                // replacing the old one.
                var list = new List<EntityStateMachine>(
                    (EntityStateMachine[])stateMachinesField.GetValue(net) ?? Array.Empty<EntityStateMachine>());
                list.Add(stealth);
                stateMachinesField.SetValue(net, list.ToArray());
            }
            else
            {
                // Without the component or the field, the machine still works locally but is never
                // added to the networked list.
                XenomorphMain.LogError(
                    "Could not register the Stealth state machine for networking; Ambush will desync in multiplayer.");
            }
        }

        // Secondary gains Tail Sweep and utility gains Ambush.
        public static void Create(SkillFamily secondaryFamily, SkillFamily utilityFamily,
                                  Sprite sweepIcon, Sprite ambushIcon)
        {
            // ---- Tail Sweep ----
            TailSweep = NewSkill("XenomorphTailSweep", typeof(XenomorphSkills.XenomorphStates.TailSweepState),
                "Tail", sweepIcon);
            TailSweep.interruptPriority = InterruptPriority.Skill;
            TailSweep.baseRechargeInterval = 5f;
            TailSweep.cancelSprintingOnActivation = true;
            TailSweep.isCombatSkill = true;
            // Pct(4f) renders as "400%" in the description text.
            SetText(TailSweep, "SECONDARY_SWEEP", "Tail Sweep",
                "Whip your tail through a wide arc in front of you for <style=cIsDamage>" + Pct(4f) +
                " damage</style>, <style=cIsUtility>knocking enemies back</style>. " +
                "While <style=cIsHealing>leaking acid</style>, the sweep sprays a fan of acid.");

            // ---- Ambush (go invisible, drop in a crawl, ambush for damage) ----
            Ambush = NewSkill("XenomorphAmbush", typeof(XenomorphSkills.XenomorphStates.XenoStealthState), "Stealth", ambushIcon);
            Ambush.interruptPriority = InterruptPriority.PrioritySkill;
            Ambush.baseRechargeInterval = 10f;
            // The 10 s recharge starts only once the stealth state ends, not when the skill is
            // activated.
            Ambush.beginSkillCooldownOnSkillEnd = true;
            Ambush.cancelSprintingOnActivation = false;
            Ambush.isCombatSkill = false;
            Ambush.mustKeyPress = true;
            // Pct(1f) renders as "100%", so the text reads "+100% damage".
            SetText(Ambush, "UTILITY_AMBUSH", "Ambush",
                "<style=cIsUtility>Turn invisible</style> and drop into a crawl that can " +
                "<style=cIsUtility>climb walls</style>. You stay hidden until you attack; " +
                $"hits in the next {1.5f}s deal <style=cIsDamage>+{Pct(1f)} damage</style>.");

            AddVariant(secondaryFamily, TailSweep);
            AddVariant(utilityFamily, Ambush);
        }

        /// <summary>
        /// Sets the single-stock defaults both skills share. Create then overrides priority,
        /// cooldown and the sprint and combat flags for each one.
        /// </summary>
        private static SkillDef NewSkill(string name, Type state, string machine, Sprite icon)
        {
            var skill = ScriptableObject.CreateInstance<SkillDef>();
            skill.name = name;
            skill.skillName = name;
            skill.activationStateMachineName = machine;
            skill.activationState = new SerializableEntityStateType(state);
            skill.icon = icon;
            skill.baseMaxStock = 1;
            skill.rechargeStock = 1;
            skill.requiredStock = 1;
            skill.stockToConsume = 1;
            skill.fullRestockOnAssign = true;
            skill.canceledFromSprinting = false;
            skill.keywordTokens = Array.Empty<string>();
            return skill;
        }

        private static void SetText(SkillDef skill, string key, string name, string description)
        {
            skill.skillNameToken = TokenPrefix + key + "_NAME";
            skill.skillDescriptionToken = TokenPrefix + key + "_DESCRIPTION";
            LanguageAPI.Add(skill.skillNameToken, name);
            LanguageAPI.Add(skill.skillDescriptionToken, description);
        }

        private static void AddVariant(SkillFamily family, SkillDef skill)
        {
            if (!family)
            {
                XenomorphMain.LogError("No skill family for " + skill.skillName);
                return;
            }

            // A null variants array counts as empty, so the new skill becomes the family's only
            // variant.
            var variants = new List<SkillFamily.Variant>(family.variants ?? Array.Empty<SkillFamily.Variant>());

            // Give every existing variant without a viewable node one of its own.
            for (int i = 0; i < variants.Count; i++)
            {
                SkillFamily.Variant v = variants[i];
                if (v.viewableNode == null && v.skillDef)
                {
                    v.viewableNode = new ViewablesCatalog.Node(v.skillDef.skillNameToken, false, null);
                    // Storing v back into the list is what keeps the newly created node.
                    variants[i] = v;
                }
            }

            // With no unlockableDef the variant is not gated, and its viewable node is keyed by
            // the skill's name token.
            variants.Add(new SkillFamily.Variant
            {
                skillDef = skill,
                unlockableDef = null,
                viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null)
            });
            // Each call appends, so calling Create twice adds the same skill as a second variant.
            family.variants = variants.ToArray();
        }

        // Turns a texture into a sprite usable as a skill icon.
        public static Sprite ToSprite(Texture2D texture)
        {
            if (!texture)
            {
                return null;
            }

            // The sprite covers the whole texture with its pivot centred. A null or destroyed
            // texture yields null instead.
            return Sprite.Create(texture,
                new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }

        private static string Pct(float coefficient)
        {
            // Format "0" keeps no decimals, so 0.333f becomes "33%" and 4f becomes "400%".
            return (coefficient * 100f).ToString("0") + "%";
        }
    }
}
