/*
 * Builds every piece of the Xenomorph during the game's static content load and keeps it all in
 * one ContentPack, which GenerateContentPackAsync later copies to the game, so the static load
 * must come first. The steps run in an order they depend on. Effects, sounds, buffs and acid blood
 * load first, because later steps read the static properties they set. The alternate skills are
 * created in the families before the families' variants are collected. The Life Cycle is set up
 * last, from the finished body and skills. Each static property is null when its asset is missing
 * from the bundle.
 */
using System.Collections;
using System.Collections.Generic;
using EntityStates;
using R2API;
using RoR2;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using XenomorphSkills.XenomorphStates;

namespace Xenomorph
{
    // The content pack provider: builds the Xenomorph and the Life Cycle from the asset bundle and
    // hands every body, skill, buff, effect, projectile and sound to the game.
    public class XenomorphContent : IContentPackProvider
    {
        /// <summary>
        /// Prefix of every language token. AddLanguage registers text for NAME, SUBTITLE,
        /// DESCRIPTION, OUTRO and FAIL under it, and the survivor def points at four of them.
        /// </summary>
        private const string TokenPrefix = "LIAMXENOMORPH_XENOMORPH_";

        /// <summary>
        /// These stay null when their asset is absent from the bundle, because Effect returns null
        /// then. They are set during LoadStaticContentAsync and read afterwards.
        /// </summary>
        public static GameObject AcidImpactEffect { get; private set; }
        public static GameObject ClawHitEffect { get; private set; }
        public static GameObject ClawLeftEffect { get; private set; }
        public static GameObject ClawRightEffect { get; private set; }
        public static GameObject TailHitEffectPrefab { get; private set; }
        public static GameObject AcidBloodPrefab { get; private set; }
        /// <summary>
        /// Built in code rather than loaded from the bundle, so these are never null once loading
        /// has run.
        /// </summary>
        public static NetworkSoundEventDef ClawImpactSound { get; private set; }
        public static NetworkSoundEventDef BiteImpactSound { get; private set; }
        public static NetworkSoundEventDef TailStabImpactSound { get; private set; }
        public static BuffDef AmbushBuff { get; private set; }
        public static BuffDef AcidBleedBuff { get; private set; }

        private readonly AssetBundle bundle;
        /// <summary>
        /// Filled by every Load and Configure step below and copied out whole in
        /// GenerateContentPackAsync.
        /// </summary>
        private readonly ContentPack pack = new ContentPack();

        public string identifier => XenomorphMain.GUID;

        public XenomorphContent(AssetBundle bundle)
        {
            this.bundle = bundle;
        }

        public IEnumerator LoadStaticContentAsync(LoadStaticContentAsyncArgs args)
        {
            GameObject body = bundle.LoadAsset<GameObject>("XenomorphBody");
            GameObject display = bundle.LoadAsset<GameObject>("XenomorphDisplay");
            if (!body)
            {
                XenomorphMain.LogError("XenomorphBody is not in the asset bundle; nothing is added.");
                yield break;
            }

            // These run before anything else because ConfigureStates, the buff icons and the Life
            // Cycle's progress icon read what they store.
            LoadEffects();
            LoadSounds();
            LoadBuffs();
            LoadAcidBlood();

            XenomorphModelSetup.Apply(body);
            XenomorphAltSkills.AddStealthMachine(body);
            // The prefab's SkillLocator supplies all four families. Create gets the secondary and
            // utility ones together with the two alternate icons.
            SkillLocator slots = body.GetComponent<SkillLocator>();
            XenomorphAltSkills.Create(slots.secondary.skillFamily, slots.utility.skillFamily,
                Icon("texTailSweepIcon"), Icon("texAmbushIcon"));
            XenomorphSkins.Setup(body, display, bundle.LoadAsset<TextAsset>("Extinction"),
                bundle.LoadAsset<Texture2D>("texExtinctionDiffuse"), bundle.LoadAsset<Texture2D>("texExtinctionIcon"));
            XenomorphItemDisplays.Apply(body);
            ConfigureStates();

            // The two alternate skills start the list. Contains keeps each def once even when it
            // also turns up among a family's variants, so no def is registered twice.
            var skillDefs = new List<SkillDef> { XenomorphAltSkills.TailSweep, XenomorphAltSkills.Ambush };
            foreach (GenericSkill slot in new[] { slots.primary, slots.secondary, slots.utility, slots.special })
            {
                // Each of the four families is registered on its own, whatever variants it holds.
                pack.skillFamilies.Add(new[] { slot.skillFamily });
                foreach (SkillFamily.Variant variant in slot.skillFamily.variants)
                {
                    if (!skillDefs.Contains(variant.skillDef)) skillDefs.Add(variant.skillDef);
                }
            }
            pack.skillDefs.Add(skillDefs.ToArray());

            var survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            survivor.cachedName = "Xenomorph";
            survivor.bodyPrefab = body;
            survivor.displayPrefab = display;
            survivor.primaryColor = new Color(0.35f, 0.4f, 0.45f);
            survivor.displayNameToken = TokenPrefix + "NAME";
            survivor.descriptionToken = TokenPrefix + "DESCRIPTION";
            survivor.outroFlavorToken = TokenPrefix + "OUTRO";
            survivor.mainEndingEscapeFailureFlavorToken = TokenPrefix + "FAIL";
            // The Life Cycle sorts right after it, at 10.02.
            survivor.desiredSortPosition = 10f;
            pack.survivorDefs.Add(new[] { survivor });
            pack.bodyPrefabs.Add(new[] { body });
            AddLanguage();

            // The Life Cycle is built from the finished Xeno, so it comes last.
            LifeCycle.Setup(new LifeCycle.Assets
            {
                xenoBody = body,
                claws = slots.primary.skillFamily.variants[0].skillDef,
                tailStab = slots.secondary.skillFamily.variants[0].skillDef,
                pounce = slots.utility.skillFamily.variants[0].skillDef,
                headbite = slots.special.skillFamily.variants[0].skillDef,
                tailSweep = XenomorphAltSkills.TailSweep,
                bursterRig = bundle.LoadAsset<TextAsset>("chestburster.rig"),
                facehuggerRig = bundle.LoadAsset<TextAsset>("facehugger.rig"),
                droneMesh = bundle.LoadAsset<TextAsset>("Drone"),
                praetorianMesh = bundle.LoadAsset<TextAsset>("Praetorian"),
                queenMesh = bundle.LoadAsset<TextAsset>("Queen"),
                bursterDiffuse = bundle.LoadAsset<Texture2D>("texBursterDiffuse"),
                facehuggerDiffuse = bundle.LoadAsset<Texture2D>("texFacehuggerDiffuse"),
                droneDiffuse = bundle.LoadAsset<Texture2D>("texDroneDiffuse"),
                praetorianDiffuse = bundle.LoadAsset<Texture2D>("texPraetorianDiffuse"),
                queenDiffuse = bundle.LoadAsset<Texture2D>("texQueenDiffuse"),
                droneSkin = Skin(body, "skinXenoDrone"),
                warriorSkin = Skin(body, "skinXenoWarrior"),
                progressIconSource = AcidBleedBuff
            }, pack);
            // Deferred to RoR2Application.onLoad, which fires once the game has finished loading,
            // instead of running during this load.
            RoR2Application.onLoad += LifeCycle.BorrowIcons;
            XenomorphMain.LogInfo("Xenomorph content loaded: " + pack.survivorDefs.Length + " survivors, "
                + pack.bodyPrefabs.Length + " bodies, " + pack.skillDefs.Length + " skills.");
            args.ReportProgress(1f);
        }

        public IEnumerator GenerateContentPackAsync(GetContentPackAsyncArgs args)
        {
            // Runs after LoadStaticContentAsync has filled the pack; the whole pack is copied into
            // the game's output.
            ContentPack.Copy(pack, args.output);
            args.ReportProgress(1f);
            yield break;
        }

        /// <summary>
        /// There is nothing left to finalize; this only reports completion.
        /// </summary>
        public IEnumerator FinalizeAsync(FinalizeAsyncArgs args)
        {
            args.ReportProgress(1f);
            yield break;
        }

        private void LoadEffects()
        {
            AcidImpactEffect = Effect("XenoAcidImpact");
            ClawHitEffect = Effect("XenoClawHit");
            ClawLeftEffect = Effect("XenoClawLeft");
            ClawRightEffect = Effect("XenoClawRight");
            TailHitEffectPrefab = Effect("XenoTailHit");
        }

        /// <summary>
        /// Registers an EffectDef only for an asset that exists and returns the asset or null.
        /// Callers therefore store null for a missing effect, and ConfigureStates passes that null
        /// on to the states.
        /// </summary>
        private GameObject Effect(string name)
        {
            GameObject effect = bundle.LoadAsset<GameObject>(name);
            if (effect)
            {
                pack.effectDefs.Add(new[] { new EffectDef(effect) });
            }
            else
            {
                XenomorphMain.LogWarning("Effect " + name + " is not in the asset bundle.");
            }
            return effect;
        }

        private void LoadSounds()
        {
            ClawImpactSound = Sound("Play_clawhit_LXeno");
            BiteImpactSound = Sound("Play_bites_LXeno");
            TailStabImpactSound = Sound("Play_tailhit_LXeno");
        }

        /// <summary>
        /// Builds the def from the event name alone: "Play_clawhit_LXeno" gives a def named
        /// "nsePlay_clawhit_LXeno". Nothing here checks that the sound event exists.
        /// </summary>
        private NetworkSoundEventDef Sound(string eventName)
        {
            var sound = ScriptableObject.CreateInstance<NetworkSoundEventDef>();
            sound.name = "nse" + eventName;
            sound.eventName = eventName;
            pack.networkSoundEventDefs.Add(new[] { sound });
            return sound;
        }

        /// <summary>
        /// Ambush is a single, non-stacking buff; Acid Bleed is a stacking debuff. Both are defined
        /// and registered before RegisterAcidDot, which is handed the bleed buff.
        /// </summary>
        private void LoadBuffs()
        {
            AmbushBuff = ScriptableObject.CreateInstance<BuffDef>();
            AmbushBuff.name = "bdXenoAmbush";
            AmbushBuff.buffColor = new Color(0.8f, 0.2f, 0.2f);
            AmbushBuff.canStack = false;
            AmbushBuff.iconSprite = Icon("texAmbushBuffIcon");

            AcidBleedBuff = ScriptableObject.CreateInstance<BuffDef>();
            AcidBleedBuff.name = "bdXenoAcidBleed";
            AcidBleedBuff.buffColor = new Color(0.62f, 0.86f, 0.18f);
            AcidBleedBuff.canStack = true;
            AcidBleedBuff.isDebuff = true;
            AcidBleedBuff.iconSprite = Icon("texAcidBleedIcon");
            pack.buffDefs.Add(new[] { AmbushBuff, AcidBleedBuff });
            XenomorphDamageTypes.RegisterAcidDot(AcidBleedBuff);
        }

        // The acid blood projectile and the pool it leaves both burn with AcidBlood.
        private void LoadAcidBlood()
        {
            // The prefab must carry ProjectileDamage and ProjectileImpactExplosion, since both are
            // read below without a check.
            AcidBloodPrefab = bundle.LoadAsset<GameObject>("XenoAcidBlood");
            if (!AcidBloodPrefab)
            {
                XenomorphMain.LogWarning("XenoAcidBlood is not in the asset bundle; there will be no acid blood.");
                return;
            }
            var projectiles = new List<GameObject> { AcidBloodPrefab };
            AcidBloodPrefab.GetComponent<ProjectileDamage>().AddModdedDamageType(XenomorphDamageTypes.AcidBlood);
            // The pool is the impact's child projectile. It gets the damage type and is registered
            // only when one is set, so without a pool the blood projectile registers alone.
            GameObject pool = AcidBloodPrefab.GetComponent<ProjectileImpactExplosion>().childrenProjectilePrefab;
            if (pool)
            {
                pool.GetComponent<ProjectileDamage>().AddModdedDamageType(XenomorphDamageTypes.AcidBlood);
                projectiles.Add(pool);
            }
            pack.projectilePrefabs.Add(projectiles.ToArray());
        }

        // The states' [SerializeField] fields get their effects and sounds from these.
        private void ConfigureStates()
        {
            // Loaded once and shared by the claw swipe and the tail stab. Each effect named in
            // this method is also registered with the pack through Effect.
            GameObject swing = Effect("XenoSwing");
            Configure<XenoBaseState>(("acidBloodPrefab", AcidBloodPrefab));
            Configure<XenoClimbState>(("acidBloodPrefab", AcidBloodPrefab), ("cameraParams", bundle.LoadAsset<CharacterCameraParams>("ccpXenoClimb")));
            Configure<XenoLeapState>(("acidBloodPrefab", AcidBloodPrefab),
                ("blastImpactEffectPrefab", Effect("XenoPounceImpact")), ("blastEffectPrefab", Effect("XenoPounceBlast")));
            Configure<ClawSwipeState>(("impactSound", ClawImpactSound), ("swingEffectPrefab", swing),
                ("swingEffectLeftPrefab", ClawLeftEffect), ("swingEffectRightPrefab", ClawRightEffect),
                ("hitEffectPrefab", ClawHitEffect), ("acidBloodPrefab", AcidBloodPrefab));
            Configure<TailStabState>(("impactSound", TailStabImpactSound), ("swingEffectPrefab", swing),
                ("readyEffectPrefab", Effect("XenoTailReady")), ("hitEffectPrefab", TailHitEffectPrefab));
            Configure<HeadbiteState>(("impactSound", BiteImpactSound), ("biteEffectPrefab", Effect("XenoBite")),
                ("hitEffectPrefab", ClawHitEffect));
        }

        /// <summary>
        /// Creates one configuration per state type, named after the type's full name. Each pair is
        /// set by field name, so the names must match the state's fields exactly. A null value from
        /// a missing effect goes through like any other.
        /// </summary>
        private void Configure<T>(params (string field, Object value)[] values) where T : EntityState
        {
            var configuration = ScriptableObject.CreateInstance<EntityStateConfiguration>();
            configuration.name = typeof(T).FullName;
            configuration.targetType = new SerializableEntityStateType(typeof(T));
            foreach (var (field, value) in values)
            {
                configuration.SetValue(field, value);
            }
            pack.entityStateConfigurations.Add(new[] { configuration });
        }

        private Sprite Icon(string textureName)
        {
            return XenomorphAltSkills.ToSprite(bundle.LoadAsset<Texture2D>(textureName));
        }

        /// <summary>
        /// Returns null when the model has no ModelSkinController or no skin of that name; null
        /// entries in the skins array are skipped.
        /// </summary>
        private static SkinDef Skin(GameObject body, string name)
        {
            var skinController = body.GetComponent<ModelLocator>().modelTransform.GetComponent<ModelSkinController>();
            return skinController ? System.Array.Find(skinController.skins, skin => skin && skin.name == name) : null;
        }

        /// <summary>
        /// Registers English text for the tokens built on TokenPrefix. NAME, DESCRIPTION, OUTRO and
        /// FAIL are the ones the survivor def above uses.
        /// </summary>
        private static void AddLanguage()
        {
            LanguageAPI.Add(TokenPrefix + "NAME", "Xenomorph");
            LanguageAPI.Add(TokenPrefix + "SUBTITLE", "Perfect Organism");
            LanguageAPI.Add(TokenPrefix + "DESCRIPTION", "The Xenomorph stalks its prey from the walls and ceilings, "
                + "tearing with claws and tail and finishing with its inner jaw.");
            LanguageAPI.Add(TokenPrefix + "OUTRO", "And so it left, still hungry.");
            LanguageAPI.Add(TokenPrefix + "FAIL", "And so it vanished, into the dark it came from.");
        }
    }
}
