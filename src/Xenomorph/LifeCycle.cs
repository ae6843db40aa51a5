/*
 * Builds and runs the Life Cycle survivor, whose six form bodies are all cloned from one Xeno body
 * prefab. Setup creates the buffs and skills, the host kits, every form's body with its skin or
 * rig model, the brood AI masters and the language entries, then hooks the game's death, damage,
 * body-start and stat events. Kills made with the Headbite or Feast damage types are counted per
 * player master in a weak table and mirrored as Progress buff stacks; EvolveServer moves the
 * master to the next form's body once the stacks reach the threshold. A facehug latch records the
 * victim's body index per master, and each later body of that master carries it as Host buff
 * stacks, which pick host skills, stat bonuses and looks. Brood summons are timed AI copies that
 * copy the owner's items and can split on death.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using KinematicCharacterController;
using R2API;
using RoR2;
using RoR2.CharacterAI;
using RoR2.Orbs;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using EntityStates;
using UnityEngine.Networking;
using RoR2.ContentManagement;
using XenomorphSkills;
using XenomorphSkills.XenomorphStates;

namespace Xenomorph {
    /// <summary>
    /// Life Cycle: you start as a tiny Chestburster that explodes out of a host and grows to Queen by
    /// the number of final-ability kills you rack up. Each tier is its own body.
    /// </summary>
    internal static class LifeCycle {
        /// <summary>
        /// Used as the bite hitbox object's name, as its HitBoxGroup's groupName and as a
        /// childLocator entry in ConfigureChestburster, so code can look the hitbox up by this one
        /// string.
        /// </summary>
        public const string BiteHitbox = "BursterBiteHitBox";
        /// <summary>
        /// Prefix for every language token built in this class; Text and CloneForm append a key and
        /// "_NAME" or "_DESCRIPTION" to it.
        /// </summary>
        private const string Tokens = "LIAMXENOMORPH_LIFECYCLE_";

        /// <summary>
        /// The order is load-bearing: BodyNames, Stats and broodMasters are indexed by (int)form,
        /// evolving adds 1 to the value, and Facehugger sits last, so checks such as form &gt;=
        /// Form.Queen also catch it.
        /// </summary>
        public enum Form { Chestburster, Drone, Warrior, Praetorian, Queen, Facehugger }

        // The assets the Life Cycle forms are built from.
        public struct Assets {
            /// <summary>
            /// The source prefab that every form clones. Its model is also the fallback display and
            /// the source of the item display rules for rig forms.
            /// </summary>
            public GameObject xenoBody;
            public SkillDef claws;
            public SkillDef tailStab;
            public SkillDef pounce;
            public SkillDef headbite;
            public SkillDef tailSweep;
            public Sprite comboIcon;
            public Sprite biteIcon;
            public Sprite feastIcon;
            public Sprite adrenalineIcon;
            public Sprite roarIcon;
            public Sprite broodIcon;
            public Sprite evolveIcon;
            /// <summary>
            /// Rig text that XenoRigBuilder parses. If either a rig or its diffuse texture is
            /// missing, BuildRigModel shrinks the cloned Xeno instead.
            /// </summary>
            public TextAsset bursterRig;
            public TextAsset facehuggerRig;
            /// <summary>
            /// Mesh text parsed by XenomorphSkins.BuildMesh in MeshSkin. When it is missing or
            /// fails, the fallback skin's mesh is used.
            /// </summary>
            public TextAsset droneMesh;
            public TextAsset praetorianMesh;
            public TextAsset queenMesh;
            public Texture2D bursterDiffuse;
            public Texture2D facehuggerDiffuse;
            public Texture2D droneDiffuse;
            public Texture2D praetorianDiffuse;
            public Texture2D queenDiffuse;
            /// <summary>
            /// droneSkin is the Drone fallback and stands in for warriorSkin when that one is
            /// absent; warriorSkin is the fallback for the Praetorian and Queen meshes.
            /// </summary>
            public SkinDef droneSkin;
            public SkinDef warriorSkin;
            /// <summary>
            /// Only its icon sprite is borrowed, for ProgressBuff.
            /// </summary>
            public BuffDef progressIconSource;
        }

        /// <summary>
        /// Its stack count mirrors the master's counted kills for the current form, so the HUD
        /// shows progress and EvolveServer can read it from the body.
        /// </summary>
        public static BuffDef ProgressBuff { get; private set; }
        /// <summary>
        /// Each live brood member adds one stack to its owner, and each death removes one.
        /// SummonBroodServer refuses at 2 stacks.
        /// </summary>
        public static BuffDef BroodBuff { get; private set; }
        public static BuffDef AdrenalineBuff { get; private set; }
        public static SkillDef EvolveSkill { get; private set; }
        public static SkillDef ComboSkill { get; private set; }
        public static SurvivorDef Survivor { get; private set; }
        public static GameObject BroodMaster { get; private set; }

        /// <summary>
        /// One name per Form, in enum order. CloneForm uses them as prefab names, and TransformBody
        /// looks bodies up by these same strings.
        /// </summary>
        private static readonly string[] BodyNames = {
            "XenoLifeCycleChestbursterBody", "XenoLifeCycleDroneBody", "XenoLifeCycleWarriorBody",
            "XenoLifeCyclePraetorianBody", "XenoLifeCycleQueenBody", "XenoLifeCycleFacehuggerBody"
        };
        /// <summary>
        /// Per level, health grows by 30% of base and damage by 20% of base, e.g. Drone 200 hp plus
        /// 60 per level and 12 damage plus 2.4; the Queen has 460 plus 138 and 19 plus 3.8.
        /// </summary>
        private static readonly FormStats[] Stats = {
            new() { name = "Chestburster", scale = 1f, hp = 90, hpLevel = 27, armor = 0, damage = 10, damageLevel = 2f, speed = 8.5f, regen = 1.5f },
            new() { name = "Drone", scale = 1f, hp = 200, hpLevel = 60, armor = 20, damage = 12, damageLevel = 2.4f, speed = 7.5f, regen = 2.5f },
            new() { name = "Warrior", scale = 1.1f, hp = 240, hpLevel = 72, armor = 25, damage = 13.5f, damageLevel = 2.7f, speed = 7.5f, regen = 2.5f },
            new() { name = "Praetorian", scale = 1.35f, hp = 330, hpLevel = 99, armor = 35, damage = 16, damageLevel = 3.2f, speed = 7.2f, regen = 3f },
            new() { name = "Queen", scale = 1.65f, hp = 460, hpLevel = 138, armor = 45, damage = 19, damageLevel = 3.8f, speed = 6.8f, regen = 3.5f },
            new() { name = "Facehugger", scale = 1f, hp = 60, hpLevel = 18, armor = 0, damage = 8, damageLevel = 1.6f, speed = 10f, regen = 1f }
        };
        /// <summary>
        /// Stats for one form, copied onto the cloned CharacterBody by CloneForm; a scale other
        /// than 1 also triggers Resize.
        /// </summary>
        private struct FormStats {
            public string name;
            public float scale, hp, hpLevel, armor, damage, damageLevel, speed, regen;
        }
        /// <summary>
        /// How BuildRigModel replaces a form's model. The sizes are absolute metres measured from
        /// the feet, cameraScale multiplies the camera offset, and displayScale sizes the
        /// character-select copy.
        /// </summary>
        private struct RigForm {
            public string name;
            public TextAsset rig;
            public Texture2D diffuse;
            public float radius, height, aimHeight, pivotHeight, cameraScale, displayScale;
            /// <summary>
            /// Called once with the body model and its CharacterBody, and once more with the
            /// display copy and a null body. Implementations return early on null, so the display
            /// gets motion only.
            /// </summary>
            public Action<GameObject, XenoRigBuilder.Rig, CharacterBody> configure;
            public GameObject itemSource;
            /// <summary>
            /// Maps a Xeno childLocator entry name to a rig bone name, for item display anchors.
            /// </summary>
            public Func<string, string> itemBone;
        }
        /// <summary>
        /// Indexed by Form and registered whole as the content pack's body prefabs, so all six
        /// slots must be filled by Setup.
        /// </summary>
        public static readonly GameObject[] Bodies = new GameObject[6];
        /// <summary>
        /// Marks Feast hits: OnServerDamageDealt heals on them, and OnCharacterDeathServer counts
        /// their kills.
        /// </summary>
        public static readonly DamageAPI.ModdedDamageType FeastDamage = DamageAPI.ReserveDamageType();
        /// <summary>
        /// Reflection handle for GenericSkill's skill family field, which SetSlot and AddStartSlot
        /// write directly.
        /// </summary>
        private static readonly FieldInfo skillFamilyField = typeof(GenericSkill).GetField("_skillFamily", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Reflection handle for ChildLocator's name/transform array, which AddItemDisplayAnchors
        /// reads and writes.
        /// </summary>
        private static readonly FieldInfo transformPairsField = typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
        /// <summary>
        /// Brood AI masters indexed by Form. Only Drone, Warrior and Praetorian are filled; other
        /// forms fall back to BroodMaster.
        /// </summary>
        private static readonly GameObject[] broodMasters = new GameObject[6];
        /// <summary>
        /// Masters that have already had their first-stage start check this run. Together with
        /// startedFor it makes TryFacehuggerStartServer act at most once per master per run.
        /// </summary>
        private static readonly HashSet<CharacterMaster> startedRun = new();
        /// <summary>
        /// The run that startedRun belongs to; a new Run.instance clears the set.
        /// </summary>
        private static Run startedFor;
        private const string StartSlotName = "LifeCycleStart";
        /// <summary>
        /// Weak-keyed, so an entry goes away with its master. It holds the kill count that survives
        /// body swaps within a form.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterMaster, Progress> progress = new();
        private static SkillDef roar, brood, bursterBite, feast, adrenaline, facehug, startBurst, startFacehug;
        private static SkillDef beetleSlam, bisonRam, pestSpit, childBlink, childBlinkBlast, claySpit, clayVolley, clayBlob;
        private static SkillDef lemurianFireball, lemurianVolley, lemurianBreath, wispEmbers, jellyNova, megaNova;
        /// <summary>
        /// One cannon per grown form: index 0 for Warrior, 1 for Praetorian and 2, the searing one,
        /// for Queen.
        /// </summary>
        private static readonly SkillDef[] wispCannon = new SkillDef[3];
        /// <summary>
        /// Indexed by (int)form from Chestburster to Queen; index 4 is the Queen's bombardment.
        /// </summary>
        private static readonly SkillDef[] artillery = new SkillDef[5];
        private static SkillDef sporeSplash, gupBrood;
        internal static class HostFx {
            /// <summary>
            /// Effect prefabs loaded or built in SetupHosts; any of them stays null if its load
            /// fails.
            /// </summary>
            public static GameObject BeetleSlam, ChildTeleport, ChildBlast, JellyCharge, JellyNova, VagrantCharge, VagrantNova, Flamebreath, EmberTracer, EmberHit, ImpSpike, VultureAcid, MushrumAcid, LoaderSlam;
        }
        /// <summary>
        /// Set in SetupHosts. AddWispFire draws no flame while it is null.
        /// </summary>
        public static Material WispFireMaterial;

        // The skills a host adds to a form's secondary, utility and special slots.
        public struct HostSkills {
            /// <summary>
            /// A null member means the host adds nothing to that slot.
            /// </summary>
            public SkillDef secondary, utility, special;
        }

        public static float DamageScale(CharacterBody body) => 1f;

        // The body's Life Cycle form, if it is one.
        public static Form? FormOf(CharacterBody body) => body ? body.GetComponent<LifeCycleBody>() is { } l ? l.form : null : null;

        /// <summary>Kills-as-Xeno needed to evolve out of a tier; nothing further.</summary>
        public static int Threshold(Form form) => (int)form < XenoTuning.EvolveKills.Length ? XenoTuning.EvolveKills[(int)form] : int.MaxValue;

        /// <summary>
        /// Builds the Life Cycle survivor: its buffs and skills, the host kits, every form's body,
        /// the brood masters, the language tokens and the game hooks.
        /// </summary>
        public static void Setup(Assets a, ContentPack pack) {
            // Skills must exist before the CloneForm calls below, which place roar, brood,
            // ComboSkill and the chestburster skills into slots.
            CreateBuffs(a, pack);
            CreateSkills(a, pack);
            // If the hosts fail, the forms still build without their kits.
            try { SetupHosts(a, pack); }
            catch (Exception e) { XenomorphMain.LogError($"Life Cycle: host traits failed to set up, hosts will only be cosmetic: {e}"); }

            // Each form is written into Bodies at its Form index and kept in a local for the skin
            // and brood master steps.
            var drone = Bodies[(int)Form.Drone] = CloneForm(a.xenoBody, Form.Drone, pack, a.claws, a.tailStab, a.pounce, a.headbite);
            UseSkin(drone, MeshSkin(drone, "Drone", a.droneMesh, a.droneDiffuse, a.droneSkin, Color.white));
            // The Warrior keeps the Xeno mesh and takes warriorSkin, or droneSkin when that is
            // absent.
            var warrior = Bodies[(int)Form.Warrior] = CloneForm(a.xenoBody, Form.Warrior, pack, ComboSkill, a.tailSweep, a.pounce, a.headbite);
            UseSkin(warrior, a.warriorSkin ? a.warriorSkin : a.droneSkin);
            var praetorian = Bodies[(int)Form.Praetorian] = CloneForm(a.xenoBody, Form.Praetorian, pack, ComboSkill, a.tailSweep, roar, a.headbite);
            UseSkin(praetorian, MeshSkin(praetorian, "Praetorian", a.praetorianMesh, a.praetorianDiffuse, a.warriorSkin, new Color(0.75f, 0.7f, 0.85f)));
            // The Queen's special is Brood; the Praetorian's utility and the Queen's utility are
            // Roar.
            var queen = Bodies[(int)Form.Queen] = CloneForm(a.xenoBody, Form.Queen, pack, ComboSkill, a.tailSweep, roar, brood);
            UseSkin(queen, MeshSkin(queen, "Queen", a.queenMesh, a.queenDiffuse, a.warriorSkin, new Color(0.6f, 0.55f, 0.7f)));

            // Cloned with tailStab as its secondary, which is then taken out of the locator: the
            // slot is hidden from character select and parked on LifeCycleBody as spareSecondary.
            var burster = Bodies[(int)Form.Chestburster] = CloneForm(a.xenoBody, Form.Chestburster, pack, bursterBite, a.tailStab, adrenaline, feast);
            var bursterSlots = burster.GetComponent<SkillLocator>();
            bursterSlots.secondary.hideInCharacterSelect = true;
            burster.GetComponent<LifeCycleBody>().spareSecondary = bursterSlots.secondary;
            bursterSlots.secondary = null;
            GameObject bursterModel = null;
            try {
                // On failure bursterModel stays null, and the survivor display falls back to the
                // Xeno model further down.
                bursterModel = BuildRigModel(burster, new RigForm {
                    name = "mdlXenoChestburster", rig = a.bursterRig, diffuse = a.bursterDiffuse,
                    radius = 0.35f, height = 0.8f, aimHeight = 0.45f, pivotHeight = 0.6f, cameraScale = 0.6f, displayScale = 1.8f,
                    configure = ConfigureChestburster, itemSource = a.xenoBody, itemBone = BursterItemBone
                });
            } catch (Exception e) {
                XenomorphMain.LogError($"Life Cycle: failed to build the chestburster model, it will use the drone model: {e}");
            }

            // Null primary, secondary and utility make SetSlot destroy those slots, leaving
            // facehug as its only skill.
            var hugger = Bodies[(int)Form.Facehugger] = CloneForm(a.xenoBody, Form.Facehugger, pack, null, null, null, facehug);
            try {
                BuildRigModel(hugger, new RigForm {
                    name = "mdlXenoFacehugger", rig = a.facehuggerRig, diffuse = a.facehuggerDiffuse,
                    radius = 0.35f, height = 0.7f, aimHeight = 0.3f, pivotHeight = 0.45f, cameraScale = 0.5f, displayScale = 2f,
                    configure = ConfigureFacehugger, itemSource = a.xenoBody, itemBone = FacehuggerItemBone
                });
            } catch (Exception e) {
                XenomorphMain.LogError($"Life Cycle: failed to build the facehugger model: {e}");
            }

            // Only the chestburster, the survivor's starting body, gets the loadout slot that
            // picks the start.
            AddStartSlot(burster, pack);
            // BroodMaster is also the fallback for any form without its own entry in broodMasters.
            BroodMaster = CreateBroodMaster(warrior, "XenoLifeCycleBroodMaster"); // Warrior spawns it
            if (BroodMaster) pack.masterPrefabs.Add(new[] { BroodMaster });
            broodMasters[(int)Form.Warrior] = BroodMaster;
            broodMasters[(int)Form.Drone] = CreateBroodMaster(drone, "XenoLifeCycleBroodDroneMaster");
            broodMasters[(int)Form.Praetorian] = CreateBroodMaster(praetorian, "XenoLifeCycleBroodPraetorianMaster");
            // A null master is skipped here; CreateBroodMaster already logged the error.
            foreach (var master in new[] { broodMasters[(int)Form.Drone], broodMasters[(int)Form.Praetorian] }) if (master) pack.masterPrefabs.Add(new[] { master });

            Survivor = ScriptableObject.CreateInstance<SurvivorDef>();
            Survivor.cachedName = "XenoLifeCycle";
            Survivor.bodyPrefab = burster;
            // The rig display copy when it was built, otherwise the source Xeno model's own
            // object.
            Survivor.displayPrefab = bursterModel ? bursterModel : a.xenoBody.GetComponent<ModelLocator>().modelTransform.gameObject;
            Survivor.primaryColor = new Color(0.62f, 0.86f, 0.18f);
            Survivor.displayNameToken = "LIAMXENOMORPH_LIFECYCLE_NAME";
            Survivor.descriptionToken = "LIAMXENOMORPH_LIFECYCLE_DESCRIPTION";
            Survivor.outroFlavorToken = "LIAMXENOMORPH_LIFECYCLE_OUTRO";
            Survivor.mainEndingEscapeFailureFlavorToken = "LIAMXENOMORPH_LIFECYCLE_FAIL";
            Survivor.desiredSortPosition = 10.02f; // right after the plain Xeno
            pack.survivorDefs.Add(new[] { Survivor });
            // Registers all six form bodies, including the Facehugger, which is reached only
            // through TransformBody.
            pack.bodyPrefabs.Add(Bodies);

            AddLanguage();
            // Hooks go in last, after every buff, skill and body they read has been created.
            GlobalEventManager.onCharacterDeathServer += OnCharacterDeathServer;
            GlobalEventManager.onServerDamageDealt += OnServerDamageDealt;
            CharacterBody.onBodyStartGlobal += OnBodyStartGlobal;
            RecalculateStatsAPI.GetStatCoefficients += OnGetStatCoefficients;
        }

        private static void CreateSkills(Assets a, ContentPack pack) {
            // A stepped skill cycles its three steps, keeping its place if pressed again within
            // the 0.6 s grace.
            var comboSkill = ScriptableObject.CreateInstance<SteppedSkillDef>();
            Configure(comboSkill, "XenoClawCombo", typeof(ClawComboState), "Claws", a.comboIcon ? a.comboIcon : a.claws.icon, 0f, InterruptPriority.Any);
            comboSkill.stepCount = 3; // two swipes, then the overhead
            comboSkill.stepGraceDuration = 0.6f;
            // Holding the button keeps swinging, overriding Configure's key-press default.
            comboSkill.mustKeyPress = false;
            comboSkill.isCombatSkill = true;
            comboSkill.cancelSprintingOnActivation = true;
            Text(comboSkill, "COMBO", "Claw Combo", $"Swipe left and right for <style=cIsDamage>{Pct(1.6f)} damage</style> each, then bring both claws down for <style=cIsDamage>{Pct(3.2f)} damage</style>. While <style=cIsHealing>leaking acid</style>, every hit flings acid.");
            ComboSkill = comboSkill;
            // A 10 s cooldown on the Body machine at PrioritySkill, so it can interrupt
            // lower-priority states.
            roar = New("XenoRoar", typeof(RoarState), "Body", a.roarIcon ? a.roarIcon : a.pounce.icon, 10f, InterruptPriority.PrioritySkill);
            Text(roar, "ROAR", "Roar", $"<style=cIsUtility>Weaken</style> every enemy within 18m for 6s. " +
                $"<style=cIsHealing>Heal {Pct(0.03f)}</style> of your health per enemy affected.");
            // Brood uses BroodSkillDef rather than a plain SkillDef; gupBrood below does the same.
            brood = ScriptableObject.CreateInstance<BroodSkillDef>();
            Configure(brood, "XenoBrood", typeof(SummonBroodState), "Body", a.broodIcon ? a.broodIcon : a.headbite.icon, 40f, InterruptPriority.PrioritySkill);
            Text(brood, "BROOD", "Brood", $"Summon a <style=cIsUtility>Warrior</style> that inherits <style=cIsUtility>all your items</style> for 20s. Up to 2 at once.");
            // Zero cooldown, so Configure sets required and consumed stock to 0 and the bite never
            // waits on stock.
            bursterBite = New("XenoBursterBite", typeof(BursterBiteState), "Claws", a.biteIcon ? a.biteIcon : a.headbite.icon, 0f, InterruptPriority.Any);
            bursterBite.mustKeyPress = false;
            bursterBite.isCombatSkill = true;
            Text(bursterBite, "BITE", "Nip", $"Snap your jaws for <style=cIsDamage>{Pct(1.8f)} damage</style>.");
            feast = New("XenoFeast", typeof(FeastState), "Body", a.feastIcon ? a.feastIcon : a.headbite.icon, 6f, InterruptPriority.PrioritySkill);
            feast.isCombatSkill = true;
            Text(feast, "FEAST", "Feast", $"Lunge and bite for <style=cIsDamage>{Pct(6f)} damage</style>, <style=cIsHealing>healing {Pct(0.15f)}</style> of your health. <style=cIsUtility>Kills</style> count toward evolving.");
            adrenaline = New("XenoAdrenaline", typeof(AdrenalineState), "Tail", a.adrenalineIcon ? a.adrenalineIcon : a.pounce.icon, 8f, InterruptPriority.Any);
            adrenaline.cancelSprintingOnActivation = false;
            Text(adrenaline, "ADRENALINE", "Scurry", $"For 4s, move <style=cIsUtility>{Pct(0.6f)} faster</style> and jump <style=cIsUtility>{Pct(0.5f)} higher</style>.");
            // The evolve icon falls back first to LifeCycleIcons.Evolve(), then, on the next line,
            // to the headbite icon.
            var evolveIcon = a.evolveIcon ? a.evolveIcon : LifeCycleIcons.Evolve();
            EvolveSkill = New("XenoEvolve", typeof(LifeCycleEvolveState), "Body", evolveIcon ? evolveIcon : a.headbite.icon, 1f, InterruptPriority.PrioritySkill);
            // Must be pressed, not held: a held key cannot trigger a molt on its own.
            EvolveSkill.mustKeyPress = true;
            Text(EvolveSkill, "EVOLVE", "Evolve", $"<style=cIsHealing>Molt</style> into your next form, keeping your items and healing fully.");
            facehug = New("XenoFacehug", typeof(FacehugState), "Body", a.pounce.icon, 2f, InterruptPriority.PrioritySkill);
            Text(facehug, "FACEHUG", "Facehug", $"Leap at an enemy and latch onto its face. It dies and you burst out as a <style=cIsUtility>Chestburster</style>. Bosses, allies and mechanical enemies can't be hosts.");
            // The two start skills run Idle with no cooldown; they act only as loadout choices
            // that WantsFacehuggerStart reads.
            startBurst = New("XenoLifeCycleStartBurst", typeof(Idle), "Body", a.headbite.icon, 0f, InterruptPriority.Any);
            Text(startBurst, "START_BURST", "Chestburster", $"Start the run bursting out of a Commando.");
            startFacehug = New("XenoLifeCycleStartFacehug", typeof(Idle), "Body", a.pounce.icon, 0f, InterruptPriority.Any);
            Text(startFacehug, "START_FACEHUG", "Facehugger", $"Start the run as a Facehugger and pick your own host.");
            // Host skills are registered separately in SetupHosts, so a host failure leaves these
            // ten in place.
            pack.skillDefs.Add(new SkillDef[] { comboSkill, roar, brood, bursterBite, feast, adrenaline, EvolveSkill, facehug, startBurst, startFacehug });
        }

        private static SkillDef New(string name, Type state, string machine, Sprite icon, float cooldown, InterruptPriority priority) {
            var s = ScriptableObject.CreateInstance<SkillDef>();
            Configure(s, name, state, machine, icon, cooldown, priority);
            return s;
        }
        /// <summary>
        /// Shared defaults for every skill built here: one stock, full restock when assigned, key
        /// press required, sprint cancelled, counted as combat.
        /// </summary>
        private static void Configure(SkillDef skill, string name, Type state, string machine, Sprite icon, float cooldown, InterruptPriority priority) {
            skill.name = name;
            skill.skillName = name;
            skill.activationStateMachineName = machine;
            skill.activationState = new SerializableEntityStateType(state);
            skill.icon = icon;
            skill.baseRechargeInterval = cooldown;
            skill.baseMaxStock = 1;
            skill.rechargeStock = 1;
            // A zero cooldown means no stock is needed or spent; any positive cooldown spends the
            // single stock.
            skill.requiredStock = cooldown > 0 ? 1 : 0;
            skill.stockToConsume = cooldown > 0 ? 1 : 0;
            skill.interruptPriority = priority;
            skill.fullRestockOnAssign = true;
            skill.mustKeyPress = true;
            skill.cancelSprintingOnActivation = true;
            skill.isCombatSkill = true;
            skill.keywordTokens = Array.Empty<string>();
        }

        /// <summary>
        /// The token is the prefix plus the key, e.g. key "ROAR" gives
        /// "LIAMXENOMORPH_LIFECYCLE_ROAR_NAME", and the English text is registered at once.
        /// </summary>
        private static void Text(SkillDef skill, string key, string name, string description) {
            skill.skillNameToken = Tokens + key + "_NAME";
            skill.skillDescriptionToken = Tokens + key + "_DESCRIPTION";
            LanguageAPI.Add(skill.skillNameToken, name);
            LanguageAPI.Add(skill.skillDescriptionToken, description);
        }
        /// <summary>
        /// Rounds to a whole percent: 1.6 gives "160%", 0.03 gives "3%".
        /// </summary>
        private static string Pct(float f) => (f * 100).ToString("0") + "%";

        private static void CreateBuffs(Assets a, ContentPack pack) {
            // Stacks so the count of kills can be shown. The icon may be null here; BorrowIcons
            // fills it in later.
            ProgressBuff = Buff("bdXenoLifeCycleProgress", new Color(0.62f, 0.86f, 0.18f), true, a.progressIconSource ? a.progressIconSource.iconSprite : null);
            BroodBuff = Buff("bdXenoBrood", new Color(0.7f, 0.5f, 0.9f), true, null);
            // The brood count is bookkeeping only and is kept off the HUD.
            BroodBuff.isHidden = true;
            // Adrenaline does not stack: OnGetStatCoefficients only asks whether it is present.
            AdrenalineBuff = Buff("bdXenoAdrenaline", new Color(1f, 0.55f, 0.2f), false, null);
            pack.buffDefs.Add(new[] { ProgressBuff, BroodBuff, AdrenalineBuff });
        }

        private static BuffDef Buff(string name, Color color, bool stacks, Sprite icon) {
            var b = ScriptableObject.CreateInstance<BuffDef>();
            b.name = name;
            b.buffColor = color;
            b.canStack = stacks;
            b.isDebuff = false;
            b.iconSprite = icon;
            return b;
        }

        // Falls back to vanilla buff icons once the game's own content is loaded.
        public static void BorrowIcons() {
            // Each icon is filled only if it is still empty and the vanilla buff exists, so it
            // must be called after the game's content has loaded.
            if (AdrenalineBuff && !AdrenalineBuff.iconSprite && RoR2Content.Buffs.CloakSpeed) AdrenalineBuff.iconSprite = RoR2Content.Buffs.CloakSpeed.iconSprite;
            if (ProgressBuff && !ProgressBuff.iconSprite && RoR2Content.Buffs.BeetleJuice) ProgressBuff.iconSprite = RoR2Content.Buffs.BeetleJuice.iconSprite;
        }

        // -- forms and hosts --

        // A form's body: a clone of the Xeno with its own stats, skills and form marker.
        private static GameObject CloneForm(GameObject source, Form form, ContentPack pack, SkillDef primary, SkillDef secondary, SkillDef utility, SkillDef special) {
            // The stats row and body name come from the same Form index, so Stats and BodyNames
            // must stay in enum order.
            FormStats s = Stats[(int)form];
            // Each clone is a new prefab under that form's body name, leaving the source Xeno
            // untouched.
            GameObject body = PrefabAPI.InstantiateClone(source, BodyNames[(int)form]);
            var character = body.GetComponent<CharacterBody>();
            // e.g. Drone gives "LIAMXENOMORPH_LIFECYCLE_DRONE_NAME", the same token AddLanguage
            // registers for each Stats row.
            character.baseNameToken = Tokens + s.name.ToUpperInvariant() + "_NAME";
            character.subtitleNameToken = "LIAMXENOMORPH_LIFECYCLE_SUBTITLE";
            character.baseMaxHealth = s.hp;
            character.levelMaxHealth = s.hpLevel;
            character.baseArmor = s.armor;
            character.baseDamage = s.damage;
            character.levelDamage = s.damageLevel;
            character.baseMoveSpeed = s.speed;
            character.baseRegen = s.regen;
            // Regen per level is a fifth of base: 2.5 becomes 0.5 per level.
            character.levelRegen = s.regen * 0.2f;
            // FormOf reads this marker; every form-specific hook ignores bodies that lack it.
            body.AddComponent<LifeCycleBody>().form = form;
            var slots = body.GetComponent<SkillLocator>();
            // Each slot gets its own one-skill family, or is removed if its skill is null.
            SetSlot(slots, slots.primary, primary, pack, s.name + "Primary", true);
            SetSlot(slots, slots.secondary, secondary, pack, s.name + "Secondary");
            SetSlot(slots, slots.utility, utility, pack, s.name + "Utility");
            SetSlot(slots, slots.special, special, pack, s.name + "Special");
            // Only the Warrior (1.1), Praetorian (1.35) and Queen (1.65) are resized.
            if (s.scale != 1f) Resize(body, s.scale);
            return body;
        }

        // A slot without a skill is removed along with its locator entry; otherwise it gets a one-skill family.
        private static void SetSlot(SkillLocator locator, GenericSkill slot, SkillDef skill, ContentPack pack, string familyName, bool isPrimary = false) {
            // A slot the source body does not have is left alone.
            if (!slot) return;
            if (!skill) {
                // The locator field is cleared before the component is destroyed, so no slot field
                // points at a destroyed skill.
                if (locator.primary == slot) locator.primary = null;
                if (locator.secondary == slot) locator.secondary = null;
                if (locator.utility == slot) locator.utility = null;
                if (locator.special == slot) locator.special = null;
                UnityEngine.Object.DestroyImmediate(slot);
                return;
            }
            // Family names follow the form and slot, e.g. "sfXenoLifeCycleDronePrimary"; each is
            // registered with the pack.
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "sfXenoLifeCycle" + familyName;
            family.variants = new[] { new SkillFamily.Variant { skillDef = skill, viewableNode = new ViewablesCatalog.Node(skill.skillNameToken, false, null) } };
            // The family is written through reflection, straight into the slot's field.
            skillFamilyField.SetValue(slot, family);
            pack.skillFamilies.Add(new[] { family });
        }

        // Resize the root visual and every collider of its motor, along with the aim origin, so a bigger
        // form is hit and fired from where it looks.
        private static void Resize(GameObject body, float scale) {
            // Multiplies rather than sets the sizes, so a second call compounds; BuildRigModel's
            // fallback calls it on the chestburster and facehugger clones.
            var locator = body.GetComponent<ModelLocator>();
            if (locator && locator.modelTransform) locator.modelTransform.localScale *= scale;
            var motor = body.GetComponent<KinematicCharacterMotor>();
            var capsule = body.GetComponent<CapsuleCollider>();
            // The motor's capsule fields are found by name at call time; when any one is missing
            // the capsule is left unchanged.
            FieldInfo radius = typeof(KinematicCharacterMotor).GetField("CapsuleRadius", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo height = typeof(KinematicCharacterMotor).GetField("CapsuleHeight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            FieldInfo yOffset = typeof(KinematicCharacterMotor).GetField("CapsuleYOffset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // The model base's height is taken as the feet, or -0.9 without one; the capsule is
            // then rebuilt upward from there.
            float feet = locator && locator.modelBaseTransform ? locator.modelBaseTransform.localPosition.y : -0.9f;
            if (motor && radius != null && height != null && yOffset != null) {
                var r = (float)radius.GetValue(motor) * scale;
                var h = (float)height.GetValue(motor) * scale;
                radius.SetValue(motor, r);
                height.SetValue(motor, h);
                // Keeps the capsule's bottom on the feet: with feet -0.9, a 1.8 m height at scale
                // 1.35 becomes 2.43 with its centre at 0.315.
                yOffset.SetValue(motor, feet + h * 0.5f);
                if (capsule) { capsule.radius = r; capsule.height = h; capsule.center = new Vector3(0, feet + h * 0.5f, 0); }
            }
            var character = body.GetComponent<CharacterBody>();
            // The aim origin moves in proportion to its offset from the body root.
            if (character.aimOriginTransform) character.aimOriginTransform.localPosition *= scale;
            var cameraTarget = body.GetComponent<CameraTargetParams>();
            if (cameraTarget) {
                // Only the pivot's height above the feet is scaled; x and z stay put.
                if (cameraTarget.cameraPivotTransform) { Vector3 pivot = cameraTarget.cameraPivotTransform.localPosition; cameraTarget.cameraPivotTransform.localPosition = new Vector3(pivot.x, feet + (pivot.y - feet) * scale, pivot.z); }
                if (cameraTarget.cameraParams) {
                    // pull the camera back with the size, on a copy so the shared asset stays untouched
                    var grown = UnityEngine.Object.Instantiate(cameraTarget.cameraParams);
                    var data = grown.data;
                    // The camera moves back by 80% of the growth: Lerp(1, 1.65, 0.8) gives 1.52
                    // for the Queen.
                    data.idealLocalCameraPos.value *= Mathf.Lerp(1f, scale, 0.8f);
                    grown.data = data;
                    cameraTarget.cameraParams = grown;
                }
            }
        }

        // Makes the given skin the model's only one.
        private static void UseSkin(GameObject body, SkinDef skin) {
            Transform model = body.GetComponent<ModelLocator>().modelTransform;
            var controller = model ? model.GetComponent<ModelSkinController>() : null;
            // Leaves the model's skins alone when either the controller or the skin is missing, as
            // with a null result from MeshSkin.
            if (controller && skin) controller.skins = new[] { skin };
        }

        // A skin with the form's own mesh and texture, built over the model's first renderer. If the mesh
        // is missing or fails to build, the fallback skin's mesh is used with a tinted copy of its material.
        private static SkinDef MeshSkin(GameObject body, string name, TextAsset meshText, Texture2D diffuse, SkinDef fallback, Color tint) {
            // Without a fallback skin no skin is built, and the caller keeps the model's own
            // skins.
            if (!fallback) return null;
            Transform model = body.GetComponent<ModelLocator>().modelTransform;
            // Reads the first renderer entry only; the skin has this one renderer.
            CharacterModel.RendererInfo info = model.GetComponent<CharacterModel>().baseRendererInfos[0];
            var renderer = info.renderer as SkinnedMeshRenderer;

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinXenoLifeCycle" + name;
            skin.nameToken = Tokens + name.ToUpperInvariant() + "_NAME";
            skin.rootObject = model.gameObject;
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
            skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
            skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();

            Mesh mesh = null;
            if (meshText && renderer) {
                try {
                    // BuildMesh is given the existing skinned renderer, and its exception is
                    // caught so the fallback below takes over.
                    mesh = XenomorphSkins.BuildMesh(meshText.text, renderer, name);
                } catch (Exception e) {
                    XenomorphMain.LogError($"Life Cycle: {name} mesh failed, using the warrior: {e}");
                }
            }
            if (mesh) {
                info.defaultMaterial = XenomorphSkins.TexturedMaterial(info.defaultMaterial, diffuse, Color.white, "matXenoLifeCycle" + name);
            } else {
                // Falls back to the fallback skin's first mesh and first material, tinted, e.g.
                // the Queen's purple-grey.
                mesh = fallback.meshReplacements is { Length: > 0 } ? fallback.meshReplacements[0].mesh : null;
                info.defaultMaterial = XenomorphSkins.TexturedMaterial(
                    fallback.rendererInfos is { Length: > 0 } ? fallback.rendererInfos[0].defaultMaterial : info.defaultMaterial,
                    null, tint, "matXenoLifeCycle" + name);
            }
            info.defaultMaterialAddress = null; // an addressable leftover would stomp a material swapped in afterwards
            skin.rendererInfos = new[] { info };
            // With no mesh at all the skin still applies the material, with no mesh replacement.
            skin.meshReplacements = mesh ? new[] { new SkinDef.MeshReplacement { renderer = renderer, mesh = mesh } } : Array.Empty<SkinDef.MeshReplacement>();
            return skin;
        }

        // Replaces a form's model with one built from a rig: its own hurtbox, collider, aim and camera
        // heights, and a separate copy of the rig as the display model, which is returned.
        private static GameObject BuildRigModel(GameObject body, RigForm f) {
            // Without both assets the form keeps the Xeno model at 45% size and gets no separate
            // display, so Setup uses the Xeno model there.
            if (!f.rig || !f.diffuse) {
                XenomorphMain.LogWarning($"Life Cycle: {f.name} rig not in the asset bundle yet (run the ThunderKit pipeline). Using a shrunken drone.");
                Resize(body, 0.45f);
                return null;
            }
            var modelLocator = body.GetComponent<ModelLocator>();
            Transform oldModel = modelLocator.modelTransform;
            // The rig's material is a textured copy of the old model's first material, made before
            // that model is destroyed.
            Material material = XenomorphSkins.TexturedMaterial(oldModel.GetComponent<CharacterModel>().baseRendererInfos[0].defaultMaterial, f.diffuse, Color.white, "mat" + f.name);
            XenoRigBuilder.Rig rig = XenoRigBuilder.Build(f.rig.text, material, f.name);
            Transform model = rig.root.transform;
            // The rig sits under the model base, the same parent the old model used, so the feet
            // height still applies.
            model.SetParent(modelLocator.modelBaseTransform, false);
            var characterDirection = body.GetComponent<CharacterDirection>();
            if (characterDirection) characterDirection.modelAnimator = null; // the rig carries no animator
            // Destroyed right away, so later GetComponent calls on the body do not find the old
            // model's parts.
            UnityEngine.Object.DestroyImmediate(oldModel.gameObject);
            modelLocator.modelTransform = model;

            var character = body.GetComponent<CharacterBody>();
            AddCharacterModel(model.gameObject, rig, material, character);
            Bounds bounds = rig.bounds;
            // The only hurtbox, on the entityPrecise layer, centred on the rig's bounds.
            var hit = new GameObject("MainHurtBox") { layer = LayerIndex.entityPrecise.intVal };
            hit.transform.SetParent(model, false);
            hit.transform.localPosition = bounds.center;
            var capsule = hit.AddComponent<CapsuleCollider>();
            // A long axis along x lays the capsule along x; otherwise it runs along z, front to
            // back.
            var flat = bounds.size.x > bounds.size.z; // the hugger lies out flat
            capsule.direction = flat ? 0 : 2;
            capsule.height = Mathf.Max(bounds.size.x, bounds.size.z);
            // Radius is the larger of the half-height and the half-width across the long axis, at
            // least 0.25: bounds of 1.2×0.3×0.4 give a 1.2 m capsule of radius 0.25.
            capsule.radius = Mathf.Max(0.25f, Mathf.Max(bounds.extents.y, flat ? bounds.extents.z : bounds.extents.x));
            var hurt = hit.AddComponent<HurtBox>();
            hurt.healthComponent = body.GetComponent<HealthComponent>();
            hurt.isBullseye = true;
            hurt.damageModifier = HurtBox.DamageModifier.Normal;
            var group = model.gameObject.AddComponent<HurtBoxGroup>();
            hurt.hurtBoxGroup = group;
            hurt.indexInGroup = 0;
            group.hurtBoxes = new[] { hurt };
            group.mainHurtBox = hurt;
            // One bullseye hurtbox; the group and the box point at each other.
            group.bullseyeCount = 1;

            // Runs before the item anchors, because SetChildren in configure replaces the whole
            // childLocator and the anchors then merge into it.
            f.configure?.Invoke(model.gameObject, rig, character);
            // Anchor errors are logged and skipped; the body works without item displays.
            if (f.itemSource && f.itemBone != null) {
                try { AddItemDisplayAnchors(model.gameObject, rig, f.itemSource, f.itemBone); } catch (Exception e) { XenomorphMain.LogError($"Life Cycle: {f.name} item displays failed: {e}"); }
            }

            // Collider, aim and camera set as absolutes from the form's feet
            var motor = body.GetComponent<KinematicCharacterMotor>();
            // Unlike Resize, these are absolute values, e.g. the chestburster capsule is 0.8 m
            // tall, radius 0.35, centred 0.4 m above the feet.
            float feet = modelLocator.modelBaseTransform.localPosition.y;
            // The null-conditional skips a field that is not found instead of throwing.
            typeof(KinematicCharacterMotor).GetField("CapsuleRadius", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(motor, f.radius);
            typeof(KinematicCharacterMotor).GetField("CapsuleHeight", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(motor, f.height);
            typeof(KinematicCharacterMotor).GetField("CapsuleYOffset", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)?.SetValue(motor, feet + f.height * 0.5f);
            var col = body.GetComponent<CapsuleCollider>();
            if (col) { col.radius = f.radius; col.height = f.height; col.center = new Vector3(0, feet + f.height * 0.5f, 0); }
            // The aim origin and camera pivot are set straight above the feet, with no sideways
            // offset.
            if (character.aimOriginTransform) character.aimOriginTransform.localPosition = new Vector3(0, feet + f.aimHeight, 0);
            var cameraTarget = body.GetComponent<CameraTargetParams>();
            if (cameraTarget && cameraTarget.cameraPivotTransform) cameraTarget.cameraPivotTransform.localPosition = new Vector3(0, feet + f.pivotHeight, 0);
            if (cameraTarget && cameraTarget.cameraParams) {
                var scaled = UnityEngine.Object.Instantiate(cameraTarget.cameraParams);
                var data = scaled.data;
                // Works on a copy of the camera params, as Resize does, shrinking the camera
                // offset, e.g. to 0.6 times for the chestburster.
                data.idealLocalCameraPos.value *= f.cameraScale;
                scaled.data = data;
                cameraTarget.cameraParams = scaled;
            }

            // Drop the footstep handler left over from the old model
            var footsteps = body.GetComponentInChildren<FootstepHandler>();
            if (footsteps) UnityEngine.Object.DestroyImmediate(footsteps);

            // The display is a second copy of the rig, with no body and the body model's skins.
            XenoRigBuilder.Rig display = XenoRigBuilder.Build(f.rig.text, material, f.name);
            AddCharacterModel(display.root, display, material, null);
            // The display takes the body model's skins, since AddCharacterModel gave it none
            // without a body.
            display.root.GetComponent<ModelSkinController>().skins = model.GetComponent<ModelSkinController>().skins;
            // Called with a null body, so configure adds only motion and no hitbox or locator
            // entries.
            f.configure?.Invoke(display.root, display, null);
            var shell = new GameObject(f.name + "Display");
            display.root.transform.SetParent(shell.transform, false);
            display.root.transform.localScale = Vector3.one * f.displayScale;
            // The wrapper holds the display scale, e.g. 1.8 for the chestburster. It is cloned as
            // an unnetworked prefab, and the scene copy is then destroyed.
            GameObject displayPrefab = PrefabAPI.InstantiateClone(shell, f.name + "Display", false);
            UnityEngine.Object.Destroy(shell);
            return displayPrefab;
        }

        // A CharacterModel root with the rig's one material on it, an empty item display rule set and a skin controller.
        private static CharacterModel AddCharacterModel(GameObject model, XenoRigBuilder.Rig rig, Material material, CharacterBody body) {
            // The ruleset starts empty; AddItemDisplayAnchors may swap in the Xeno's.
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.autoPopulateLightInfos = true;
            var ruleset = ScriptableObject.CreateInstance<ItemDisplayRuleSet>();
            ruleset.keyAssetRuleGroups = Array.Empty<ItemDisplayRuleSet.KeyAssetRuleGroup>();
            characterModel.itemDisplayRuleSet = ruleset;
            // One renderer entry, the rig's single renderer, with shadows on.
            var info = new CharacterModel.RendererInfo { renderer = rig.renderer, defaultMaterial = material, defaultShadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On };
            characterModel.baseRendererInfos = new[] { info };
            var skins = model.AddComponent<ModelSkinController>();
            // Only models with a body get a default skin built from that same renderer entry.
            if (body) {
                // Bodyless models (the display) take the body model's skins in the caller.
                var skin = ScriptableObject.CreateInstance<SkinDef>();
                skin.name = "skin" + model.name + "Default";
                skin.nameToken = "LIAMXENOMORPH_LIFECYCLE_SKIN_DEFAULT";
                skin.rootObject = model;
                skin.baseSkins = Array.Empty<SkinDef>();
                skin.rendererInfos = new[] { info };
                skin.meshReplacements = Array.Empty<SkinDef.MeshReplacement>();
                skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
                skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
                skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
                skins.skins = new[] { skin };
            } else skins.skins = Array.Empty<SkinDef>();
            return characterModel;
        }

        // The chestburster's procedural motion, plus its bite hitbox.
        private static void ConfigureChestburster(GameObject model, XenoRigBuilder.Rig rig, CharacterBody body) {
            // Motion is added for both the body and the display copy.
            var motion = model.AddComponent<BursterMotion>();
            motion.front = Bones(rig, "b_Spine01", "b_Spine02", "b_Spine03", "b_Neck");
            motion.back = Bones(rig, "b_Torso01", "b_Torso02", "b_Torso03", "b_Torso04", "b_Tail01", "b_Tail02", "b_Tail03", "b_Tail04");
            motion.head = rig.Bone("b_Head");
            motion.jaw = rig.Bone("b_Jaw");
            motion.leftArm = rig.Bone("b_UpperArmLft");
            motion.rightArm = rig.Bone("b_UpperArmRgt");
            motion.leftForearm = rig.Bone("b_ForearmLft");
            motion.rightForearm = rig.Bone("b_ForearmRgt");
            // Added for both the body and the display copy, before the check below.
            motion.restRear = 0.25f;
            // The display copy stops here and gets no hitbox.
            if (!body) return;
            // The Nip's hitbox, in front of the head.
            Transform head = rig.Bone("b_Head") ?? rig.Bone("b_Neck") ?? model.transform;
            var aim = new GameObject("HitboxAim").transform;
            aim.SetParent(head, false);
            var bite = new GameObject(BiteHitbox).transform;
            bite.SetParent(aim, false);
            // The box sits 0.6 m ahead of the head, under an aim transform, and is 1.6×1.4×1.8 in
            // local scale.
            bite.localPosition = new Vector3(0, 0, 0.6f);
            bite.localScale = new Vector3(1.6f, 1.4f, 1.8f);
            var group = model.AddComponent<HitBoxGroup>();
            group.groupName = BiteHitbox;
            group.hitBoxes = new[] { bite.gameObject.AddComponent<HitBox>() };
            // Replaces all childLocator entries with these three; the "Head" entry is swapped
            // later for an item anchor by AddItemDisplayAnchors.
            SetChildren(model,
                ("HitboxAim", aim),
                ("Head", head),
                (BiteHitbox, bite));
        }

        // The facehugger's tail and leg motion.
        private static void ConfigureFacehugger(GameObject model, XenoRigBuilder.Rig rig, CharacterBody body) {
            // Motion is added for both the body and the display copy.
            var motion = model.AddComponent<FacehuggerMotion>();
            motion.body = rig.Bone("b_Body");
            motion.tail = Bones(rig, "b_Tail01", "b_Tail02", "b_Tail03");
            var legs = new List<Transform>();
            var knees = new List<Transform>();
            foreach (string side in new[] { "L", "R" }) {
                for (int n = 1; n <= 4; n++) {
                    // Four legs per side, each with its knee. A missing bone stays as a null
                    // entry, so legs[i] and knees[i] stay paired.
                    legs.Add(rig.Bone($"b_Leg{side}{n}_1"));
                    knees.Add(rig.Bone($"b_Leg{side}{n}_2"));
                }
            }
            motion.legs = legs.ToArray();
            motion.knees = knees.ToArray();
            // The display copy gets no locator entries.
            if (!body) return;
            // The body bone stands in for both the aim point and the head.
            Transform head = rig.Bone("b_Body") ?? model.transform;
            SetChildren(model,
                ("HitboxAim", head),
                ("Head", head));
        }

        // Sets the model's childLocator entries to exactly these name/transform pairs.
        private static void SetChildren(GameObject model, params (string name, Transform transform)[] pairs) {
            // Adds a ChildLocator when the model has none.
            var locator = model.GetComponent<ChildLocator>();
            if (!locator) locator = model.AddComponent<ChildLocator>();
            var list = new List<ChildLocator.NameTransformPair>();
            foreach (var (name, transform) in pairs) list.Add(new ChildLocator.NameTransformPair { name = name, transform = transform });
            // Written through reflection, replacing any earlier entries.
            typeof(ChildLocator).GetField("transformPairs", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)!.SetValue(locator, list.ToArray());
        }

        private static Transform[] Bones(XenoRigBuilder.Rig rig, params string[] names) {
            var found = new List<Transform>();
            // Missing bones are dropped, so the array can be shorter than the names given.
            foreach (string name in names) if (rig.Bone(name)) found.Add(rig.Bone(name));
            return found.ToArray();
        }

        private static GameObject CreateBroodMaster(GameObject formBody, string name) {
            // The AI template is a Merc monster master, or else a Lemurian master; only the body
            // prefab is changed on the clone.
            GameObject template = LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/MercMonsterMaster")
                ?? LegacyResourcesAPI.Load<GameObject>("Prefabs/CharacterMasters/LemurianMaster");
            if (!template) {
                XenomorphMain.LogError("Life Cycle: no AI master template found; Brood will do nothing.");
                return null;
            }
            GameObject master = PrefabAPI.InstantiateClone(template, name);
            // The master spawns the given form's body, so each form needs its own master.
            master.GetComponent<CharacterMaster>().bodyPrefab = formBody;
            return master;
        }

        /// <summary>Spawns a Warrior, or a splitting Praetorian under a Gup host.</summary>
        public static void SummonBroodServer(CharacterBody owner) {
            // The two-member cap is checked only here, against the owner's BroodBuff stacks.
            if (!owner || owner.GetBuffCount(BroodBuff) >= 2) return;
            bool gup = HostKind(owner) == Host.Gup;
            // Aims along the owner's flattened look direction, falling back to the body's forward.
            Vector3 forward = owner.inputBank ? Vector3.ProjectOnPlane(owner.inputBank.aimDirection, Vector3.up).normalized : owner.gameObject.transform.forward;
            // With a Gup host, a splitting Praetorian spawns 3 m ahead and 1 m up; otherwise a
            // plain Warrior.
            SummonBroodMemberServer(owner.master, owner.inventory, gup ? Form.Praetorian : Form.Warrior, gup, owner.footPosition + forward * 3f + Vector3.up, forward);
        }

        private static void SummonBroodMemberServer(CharacterMaster owner, Inventory items, Form form, bool splits, Vector3 position, Vector3 forward) {
            // Uses the form's own master, or BroodMaster when that form has none.
            GameObject master = broodMasters[(int)form] ? broodMasters[(int)form] : BroodMaster;
            const float BroodLifetime = 20f;
            CharacterBody ownerBody = owner ? owner.GetBody() : null;
            // Needs a live owner body; it is the summoner and takes the BroodBuff stack.
            if (!master || !ownerBody) return;
            var summon = new MasterSummon {
                masterPrefab = master,
                position = position,
                rotation = Util.QuaternionSafeLookRotation(forward),
                summonerBodyObject = ownerBody.gameObject,
                ignoreTeamMemberLimit = true,
                inventoryToCopy = items,
                useAmbientLevel = false
            };
            // The summon copies the passed inventory, which is the owner's items.
            CharacterMaster member = summon.Perform();
            if (!member) return;
            var link = member.gameObject.AddComponent<BroodLink>();
            link.owner = owner;
            link.form = form;
            link.splits = splits;
            // Every member, split ones included, lives 20 s from its own spawn time; BroodLink
            // ends it then.
            link.expiresAt = Time.fixedTime + BroodLifetime;
            // The member is given the owner's recorded host as Host buff stacks, so it gets that
            // host's kit and stats.
            ApplyHostBuffServer(member.GetBody(), owner);
            // One stack per summon; OnCharacterDeathServer removes it when the member dies.
            ownerBody.AddBuff(BroodBuff);
        }

        // A dividing brood member that dies splits into two of the next form down.
        private static void SplitBroodServer(BroodLink link, Vector3 at) {
            // Timed-out members do not split, and a Drone is the smallest form, so a Praetorian
            // gives 2 Warriors, which give 4 Drones in all.
            if (!link.splits || link.expired || link.form <= Form.Drone || !link.owner) return;
            CharacterBody ownerBody = link.owner.GetBody();
            if (!ownerBody) return;
            // One Form value down, e.g. Praetorian to Warrior.
            Form child = link.form - 1;
            for (int i = 0; i < 2; i++) {
                // The two children go to world left and right, at 1.5 m and 0.5 m up, each facing
                // outward.
                Vector3 dir = Quaternion.AngleAxis(i == 0 ? -90f : 90f, Vector3.up) * Vector3.forward;
                SummonBroodMemberServer(link.owner, ownerBody.inventory, child, true, at + dir * 1.5f + Vector3.up * 0.5f, dir);
            }
            if (XenomorphContent.AcidImpactEffect) EffectManager.SpawnEffect(XenomorphContent.AcidImpactEffect, new EffectData { origin = at, scale = 3f }, true);
        }

        private static void AddStartSlot(GameObject body, ContentPack pack) {
            // A GenericSkill with no locator slot; it only carries the start choice in the
            // loadout.
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = StartSlotName;
            slot.hideInCharacterSelect = false;
            var family = ScriptableObject.CreateInstance<SkillFamily>();
            family.name = "sfXenoLifeCycleStart";
            // Two variants; variant order sets which one the loadout offers first.
            family.variants = new[] {
                new SkillFamily.Variant { skillDef = startBurst, viewableNode = new ViewablesCatalog.Node(startBurst.skillNameToken, false, null) },
                new SkillFamily.Variant { skillDef = startFacehug, viewableNode = new ViewablesCatalog.Node(startFacehug.skillNameToken, false, null) }
            };
            skillFamilyField.SetValue(slot, family);
            pack.skillFamilies.Add(new[] { family });
        }

        public static bool WantsFacehuggerStart(CharacterBody body) {
            // The first slot with the start name decides; without one the normal start applies.
            foreach (GenericSkill slot in body.GetComponents<GenericSkill>()) if (slot.skillName == StartSlotName) return slot.skillDef == startFacehug;
            return false;
        }

        // Once per run, on the first stage, a chosen Facehugger start turns the body into a Facehugger.
        public static bool TryFacehuggerStartServer(CharacterBody body) {
            // Only on the server, and only before the first stage is cleared.
            if (!NetworkServer.active || !body.master || !Run.instance || Run.instance.stageClearCount > 0) return false;
            // A new run clears the set of masters already handled.
            if (startedFor != Run.instance) { startedRun.Clear(); startedFor = Run.instance; }
            // HashSet.Add returns false for a master already seen this run, so a respawn or a
            // later body does not trigger this again.
            if (!startedRun.Add(body.master) || !WantsFacehuggerStart(body)) return false;
            // The Facehugger body is requested by its name in BodyNames.
            body.master.TransformBody(BodyNames[(int)Form.Facehugger]);
            return true;
        }

        // -- eligibility and evolution --

        /// <summary>Whether the victim is the Newt.</summary>
        public static bool IsNewt(CharacterBody victim) => victim && BodyCatalog.GetBodyName(victim.bodyIndex) == "ShopkeeperBody";

        /// <summary>The Facehugger won't latch onto bosses, allies or mechanical enemies.</summary>
        public static bool CanHost(CharacterBody facehugger, CharacterBody victim) {
            // Rules out dead or missing victims and the facehugger itself.
            if (!victim || !victim.healthComponent || !victim.healthComponent.alive || victim == facehugger) return false;
            // The Newt is accepted before the team, boss and mechanical checks, so none of them
            // can exclude it.
            if (IsNewt(victim)) return true;
            // Same-team victims, meaning allies, are refused, and so are bodies without a team.
            if (!victim.teamComponent || !facehugger.teamComponent || victim.teamComponent.teamIndex == facehugger.teamComponent.teamIndex) return false;
            if (victim.teamComponent.teamIndex == TeamIndex.Neutral) return false;
            if (victim.isChampion || victim.isBoss) return false;
            if ((victim.bodyFlags & CharacterBody.BodyFlags.Mechanical) != 0) return false;
            return true;
        }

        public static void EvolveServer(CharacterBody body) {
            Form? form = FormOf(body);
            // Facehugger's value is above Queen, so this also stops it; Facehughers evolve only
            // through a burst.
            if (!form.HasValue || form.Value >= Form.Queen || !body.master) return;
            // Progress is read from the body's buff stacks, which OnCharacterDeathServer and
            // OnBodyStartGlobal keep equal to the stored count.
            if (body.GetBuffCount(ProgressBuff) < Threshold(form.Value)) return;
            // Reset before the swap, so OnBodyStartGlobal finds zero and the new form starts with
            // no progress stacks.
            progress.GetOrCreateValue(body.master).kills = 0;
            body.master.TransformBody(BodyNames[(int)form + 1]);
        }

        // Debug: evolve to the next form regardless of kills.
        public static void DebugEvolveServer(CharacterBody body) {
            Form? form = FormOf(body);
            if (!NetworkServer.active || !form.HasValue || !body.master) return;
            Form next;
            // Facehugger goes to Chestburster, and the Queen stays put with a chat note; every
            // other form takes the next value.
            if (form.Value == Form.Facehugger) next = Form.Chestburster;
            else if (form.Value >= Form.Queen) { Chat.AddMessage("Life Cycle: already the Queen."); return; }
            else next = (Form)((int)form + 1);
            // Resets progress like a real evolution.
            progress.GetOrCreateValue(body.master).kills = 0;
            Chat.AddMessage("Life Cycle (debug): evolving to " + Stats[(int)next].name + ".");
            body.master.TransformBody(BodyNames[(int)next]);
        }

        private static void OnGetStatCoefficients(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
            // Scurry adds 60% move speed and 50% jump power while the buff is present.
            if (body && AdrenalineBuff && body.HasBuff(AdrenalineBuff)) { args.moveSpeedMultAdd += 0.6f; args.jumpPowerMultAdd += 0.5f; }
            // Host bonuses apply to every Life Cycle form, including brood members that carry Host
            // stacks.
            if (body && FormOf(body).HasValue) HostStats(body, args);
        }

        private static void AddLanguage() {
            LanguageAPI.Add("LIAMXENOMORPH_LIFECYCLE_NAME", "Life Cycle");
            LanguageAPI.Add("LIAMXENOMORPH_LIFECYCLE_SUBTITLE", "Perfect Organism");
            // One name token per Stats row, matching the token CloneForm sets on each body.
            for (int i = 0; i < Stats.Length; i++) LanguageAPI.Add(Tokens + Stats[i].name.ToUpperInvariant() + "_NAME", Stats[i].name);
            LanguageAPI.Add("LIAMXENOMORPH_LIFECYCLE_SKIN_DEFAULT", "Default");
            // The first four thresholds are read into the text when this runs, so it should run
            // after XenoTuning holds its values.
            LanguageAPI.Add("LIAMXENOMORPH_LIFECYCLE_DESCRIPTION", $"Live the whole life cycle of the Xenomorph: burst out as a Chestburster and grow into a Queen." +
                $"<color=#CCD3E0>" + Environment.NewLine + Environment.NewLine +
                $"< ! > Only kills with your final ability count toward evolving: {XenoTuning.EvolveKills[0]}, {XenoTuning.EvolveKills[1]}, {XenoTuning.EvolveKills[2]} and {XenoTuning.EvolveKills[3]}." + Environment.NewLine + Environment.NewLine +
                $"< ! > When you are ready your final ability becomes Evolve. Pick a quiet moment: it takes a second." + Environment.NewLine + Environment.NewLine +
                $"< ! > Each form is bigger and tougher. Your items always come with you." + Environment.NewLine + Environment.NewLine +
                $"< ! > Pick the Facehugger start in your loadout to choose your own host. Bosses and machines won't take.</color>");
            LanguageAPI.Add("LIAMXENOMORPH_LIFECYCLE_OUTRO", "And so it left, the hive reborn.");
            LanguageAPI.Add("LIAMXENOMORPH_LIFECYCLE_FAIL", "And so it died, never knowing its full form.");
        }

        // -- hosts --
        // Each host grants a per-form kit and a stat line.

        public static BuffDef HostBuff { get; private set; }

        /// <summary>
        /// Stored as the Host buff's stack count, so None means zero stacks, and the enum's values
        /// are the stack counts.
        /// </summary>
        public enum Host : byte { None, Beetle, Vulture, Bison, Pest, Child, Clay, Lemurian, Gup, Wisp, HermitCrab, Imp, Jellyfish, Mushrum, Lynx }

        public static Host ClassifyHost(BodyIndex index) {
            if (index == BodyIndex.None) return Host.None;
            // Body names are compared as they appear in the body catalog; an unknown name falls
            // through to the default.
            string name = BodyCatalog.GetBodyName(index) ?? "";
            switch (name) {
                case "BeetleBody":
                case "BeetleGuardBody": return Host.Beetle;
                case "VultureBody": return Host.Vulture;
                case "BisonBody": return Host.Bison;
                case "VerminBody":
                case "FlyingVerminBody": return Host.Pest;
                case "ParentBody":
                case "ChildBody": return Host.Child;
                case "ClayBruiserBody":
                case "ClayGrenadierBody": return Host.Clay;
                case "LemurianBody":
                case "LemurianBruiserBody": return Host.Lemurian;
                case "GupBody":
                case "GipBody":
                case "GeepBody": return Host.Gup;
                case "GreaterWispBody":
                case "WispBody":
                case "ScorchlingBody": return Host.Wisp;
                case "HermitCrabBody": return Host.HermitCrab;
                case "ImpBody": return Host.Imp;
                case "JellyfishBody": return Host.Jellyfish;
                case "MiniMushroomBody": return Host.Mushrum;
                // Any body name containing "Lynx", in any case, counts as a Lynx host.
                default: return name.IndexOf("Lynx", StringComparison.OrdinalIgnoreCase) >= 0 ? Host.Lynx : Host.None;
            }
        }

        /// <summary>
        /// Reads the host back from the Host buff stacks; with no body or no HostBuff, for example
        /// if SetupHosts failed, this is None.
        /// </summary>
        public static Host HostKind(CharacterBody body) => body && HostBuff ? (Host)body.GetBuffCount(HostBuff) : Host.None;

        private static T Load<T>(string key) where T : UnityEngine.Object {
            // Blocks until the addressable loads; a failed load is logged and gives null, so every
            // use below checks for null.
            try { return Addressables.LoadAssetAsync<T>(key).WaitForCompletion(); }
            catch (Exception e) { XenomorphMain.LogWarning($"Life Cycle: couldn't load {key}: {e.Message}"); return null; }
        }
        // A vanilla skill's icon, or the fallback.
        private static Sprite Icon(string skillKey, Sprite fallback) {
            var def = Load<SkillDef>(skillKey);
            // Falls back when the skill or its icon did not load.
            return def && def.icon ? def.icon : fallback;
        }

        private static void SetupHosts(Assets a, ContentPack pack) {
            // Stacks are used for the host value, not for strength; the buff is hidden.
            HostBuff = Buff("bdXenoLifeCycleHost", Color.white, true, null);
            HostBuff.isHidden = true;
            pack.buffDefs.Add(new[] { HostBuff });

            // The key strings are opaque addressable keys; each result may be null, and the check
            // list below reports which ones failed.
            HostFx.BeetleSlam = Load<GameObject>("d9cbb9db8a4992e49b933ab13eea4f9c");
            HostFx.ChildTeleport = Load<GameObject>("a75df208a4591934fa5fa0596d0a96de");
            HostFx.ChildBlast = Load<GameObject>("003a150e4688a374b974c65052ccc56e");
            HostFx.JellyCharge = Load<GameObject>("6a1db35d61cc56a43b07e754fb24e804");
            HostFx.JellyNova = Load<GameObject>("9b595cb69a2121943935eb6706764b30");
            HostFx.VagrantCharge = Load<GameObject>("b78f4cf3a1640094bbe37fc24a7fc5a7");
            HostFx.VagrantNova = Load<GameObject>("5f67dec56f5d30049a90a0e7127f27dd");
            HostFx.Flamebreath = Load<GameObject>("d4235128b744b0a47a30b56944c29fde");
            HostFx.EmberTracer = Load<GameObject>("8d7eb1c82e5323447b5e1a50b37e8476");
            HostFx.ImpSpike = Load<GameObject>("c84712c8fe578334582dc04fdfc31345");
            WispFireMaterial = Load<Material>("95aa818a47d7e564eb5cccdbfd61791a");
            HostFx.LoaderSlam = Load<GameObject>("0c42c1ede3c560949b81b830428be207");
            GameObject croco = Load<GameObject>("5babd0aad4d1df745842603d90dd2036");
            GameObject tarGhost = Load<GameObject>("6bda94fe8718f154aad87298c7351f77");
            GameObject clayMortar = Load<GameObject>("92e2bb994d72a2345a9ab4f1be78a047");
            GameObject fireball = Load<GameObject>("b764c5c70ccd95d42b64dd95b0654b13");
            GameObject cannon = Load<GameObject>("f9a8b9fb73c584944ad2375699284f9f");
            GameObject scorchBomb = Load<GameObject>("af3ea324a10f9d645a4763e121298452");
            GameObject crabBomb = Load<GameObject>("25c3f321c934adf4cb0f223f62be964a");
            GameObject windblade = Load<GameObject>("34d10c0e534c1cd4ab60660d034f6b88");
            GameObject spore = Load<GameObject>("7155ff8b6a945144d8d374f63d2b714e");
            // All the cloned projectiles are registered in one call.
            var pool = new List<GameObject>();
            GameObject acidSpit = null;
            if (croco) {
                // the spit carries Xeno acid instead of its own damage type
                acidSpit = PrefabAPI.InstantiateClone(croco, "XenoHostAcidSpit", true);
                var spitDamage = acidSpit.GetComponent<ProjectileDamage>();
                // The acid spit's own damage type is reset to Generic, and the Xeno acid modded
                // type is added on top.
                if (spitDamage) { spitDamage.damageType = DamageType.Generic; DamageAPI.AddModdedDamageType(ref spitDamage.damageType, XenomorphDamageTypes.AcidBlood); }
                pool.Add(acidSpit);
            }
            GameObject tarSpit = null;
            if (croco) {
                // A second clone of the same spit, using ClayGoo damage and the tar ghost when
                // that loaded.
                tarSpit = PrefabAPI.InstantiateClone(croco, "XenoHostTarSpit", true);
                var tar = tarSpit.GetComponent<ProjectileDamage>();
                if (tar) tar.damageType = DamageType.ClayGoo;
                var tarController = tarSpit.GetComponent<ProjectileController>();
                if (tarController && tarGhost) tarController.ghostPrefab = tarGhost;
                pool.Add(tarSpit);
            }
            if (windblade) {
                // The acid version keeps the source's damage type and adds Xeno acid.
                HostFx.VultureAcid = PrefabAPI.InstantiateClone(windblade, "XenoHostVultureAcid", true);
                var zone = HostFx.VultureAcid.GetComponent<ProjectileDamage>();
                if (zone) DamageAPI.AddModdedDamageType(ref zone.damageType, XenomorphDamageTypes.AcidBlood);
                pool.Add(HostFx.VultureAcid);
            }
            // Adds its own clones to the pool and returns null when the acid blood prefab or its
            // pool is missing.
            HostFx.MushrumAcid = BigAcid(pool);
            GameObject sporeLand = null;
            if (spore) {
                // a spore splash whose zone hurts enemies with acid and heals allies
                sporeLand = PrefabAPI.InstantiateClone(spore, "XenoHostHealingSpore", true);
                // Only a spore splash that spawns a child zone gets the healing zone.
                var splash = sporeLand.GetComponent<ProjectileImpactExplosion>();
                if (splash && splash.childrenProjectilePrefab) {
                    // The zone is 40% bigger, and the splash is pointed at the new zone.
                    var zone = PrefabAPI.InstantiateClone(splash.childrenProjectilePrefab, "XenoHostHealingSporeZone", true);
                    zone.transform.localScale *= 1.4f;
                    var zoneDamage = zone.GetComponent<ProjectileDamage>();
                    if (zoneDamage) DamageAPI.AddModdedDamageType(ref zoneDamage.damageType, XenomorphDamageTypes.AcidBlood);
                    var dotZone = zone.GetComponent<ProjectileDotZone>();
                    // Keeps the zone up at least 6 s.
                    if (dotZone) dotZone.lifetime = Mathf.Max(dotZone.lifetime, 6f);
                    // Allies within 6 m heal 4% of their health every 0.5 s, with no flat healing.
                    var healing = zone.AddComponent<HealingWard>();
                    healing.radius = 6f;
                    healing.interval = 0.5f;
                    healing.healFraction = 0.04f;
                    healing.healPoints = 0f;
                    healing.floorWard = false;
                    splash.childrenProjectilePrefab = zone;
                    pool.Add(zone);
                }
                pool.Add(sporeLand);
            }
            // Everything cloned above is registered once; failed loads simply added nothing.
            pack.projectilePrefabs.Add(pool.ToArray());
            var missing = new List<string>();
            // Collects the names of any null assets into one warning.
            void Check(string name, UnityEngine.Object o) { if (!o) missing.Add(name); }
            Check("crocoSpit", croco); Check("clayMortar", clayMortar); Check("fireball", fireball);
            Check("cannon", cannon); Check("scorchBomb", scorchBomb); Check("crabBomb", crabBomb);
            Check("windblade", windblade); Check("spore", spore); Check("beetleSlam", HostFx.BeetleSlam);
            Check("loaderSlam", HostFx.LoaderSlam); Check("flamebreath", HostFx.Flamebreath);
            Check("emberTracer", HostFx.EmberTracer); Check("wispFireMaterial", WispFireMaterial);
            if (missing.Count > 0) XenomorphMain.LogWarning("Life Cycle: host assets missing: " + string.Join(", ", missing));
            else XenomorphMain.LogInfo("Life Cycle: all host assets loaded.");

            Sprite boneIcon = a.tailStab ? a.tailStab.icon : null;
            Sprite dashIcon = a.pounce ? a.pounce.icon : null;

            // Icons come from vanilla skills where they load, else from the Xeno's tail stab or
            // pounce icon.
            beetleSlam = HostSkill<SkillDef>("XenoHostBeetleSlam", typeof(HostSlamState), "Body", Icon("0572aa769e9f2bc4e81e1c347112245d", boneIcon), 6f);
            Text(beetleSlam, "HOST_SLAM", "Carapace Slam", $"<style=cIsDamage>Stunning</style>. Slam the ground for <style=cIsDamage>{Pct(4.5f)} damage</style> around you.");
            bisonRam = HostSkill<SkillDef>("XenoHostBisonRam", typeof(HostRamState), "Body", Icon("35dc345dec6e2324d951b6854ea91342", dashIcon), 7f);
            Text(bisonRam, "HOST_RAM", "Stampede", $"Charge forward, ramming enemies for <style=cIsDamage>{Pct(3.5f)} damage</style> and knocking them away.");
            // Projectile skills run HostProjectileState on the Tail machine; the spit fires one
            // straight glob.
            pestSpit = Projectile("XenoHostAcidSpit", Icon("58becd87ec86dcd4bb74bd4a65d3b218", boneIcon), 3f, acidSpit, 2.4f, spread: 0f);
            Text(pestSpit, "HOST_SPIT", "Acid Spit", $"Spit a glob of acid for <style=cIsDamage>{Pct(2.4f)} damage</style>. <style=cIsHealing>Melts armor</style>.");
            Sound(pestSpit, "Play_acrid_m2_shoot");
            childBlink = HostSkill<SkillDef>("XenoHostBlink", typeof(HostBlinkState), "Body", Icon("108a29766a63e474abd10a350f119ce4", dashIcon), 6f);
            Text(childBlink, "HOST_BLINK", "Frolic", $"<style=cIsUtility>Teleport</style> up to 20m where you aim.");
            childBlinkBlast = HostSkill<SkillDef>("XenoHostBlinkBlast", typeof(HostBlinkBlastState), "Body", Icon("fc060d4c1b29e1445b355c9e3e4925d1", childBlink.icon), 6f);
            Text(childBlinkBlast, "HOST_BLINK_BLAST", "Searing Frolic", $"<style=cIsUtility>Teleport</style> up to 20m where you aim and <style=cIsDamage>explode</style> on arrival for <style=cIsDamage>{Pct(4f)} damage</style>.");
            Sprite mortarIcon = Icon("ad054fb2ad8376d48b450c0a121d3bdc", boneIcon);
            claySpit = Projectile("XenoHostTarSpit", Icon("a0ce8af9b1b079442a4e4fd3fbfbae61", boneIcon), 4f, tarSpit, 2.2f, spread: 0f);
            Text(claySpit, "HOST_TAR", "Tar Spit", $"Spit tar for <style=cIsDamage>{Pct(2.2f)} damage</style>, <style=cIsUtility>slowing</style> what it hits.");
            // Three globs spread over 14 degrees, using the same tar projectile as the single
            // spit.
            clayVolley = Projectile("XenoHostTarVolley", Icon("12175e9044dad4645a87cc48bc77521e", boneIcon), 4f, tarSpit, 2.2f, count: 3, spread: 14f);
            Text(clayVolley, "HOST_TAR_VOLLEY", "Tar Volley", $"Spit 3 globs of tar for <style=cIsDamage>{Pct(2.2f)} damage</style> each, <style=cIsUtility>slowing</style> what they hit.");
            // Arcs the mortar in, with a 0.7 s cast.
            clayBlob = Projectile("XenoHostTarBlob", Icon("3baf6125a921d6d4686fe2c426dcde65", mortarIcon), 5f, clayMortar, 5f, arc: true, duration: 0.7f);
            Text(clayBlob, "HOST_TAR_BLOB", "Tar Pot", $"Lob a big blob of tar for <style=cIsDamage>{Pct(5f)} damage</style>, <style=cIsUtility>slowing</style> everything it splashes.");
            foreach (var b in new[] { claySpit, clayVolley, clayBlob }) Sound(b, "Play_clayGrenadier_attack1_launch");
            Sprite fireballIcon = Icon("9f582f749ecbebd4da85a57949027df5", boneIcon);
            lemurianFireball = Projectile("XenoHostFireball", fireballIcon, 4f, fireball, 2.6f, spread: 0f);
            Text(lemurianFireball, "HOST_FIREBALL", "Fire Spit", $"<style=cIsDamage>Ignite</style>. Spit a fireball for <style=cIsDamage>{Pct(2.6f)} damage</style>.");
            lemurianVolley = Projectile("XenoHostFireVolley", Icon("82994cde3dec54d4483e37f8faf3faf2", fireballIcon), 4f, fireball, 2.6f, count: 4, spread: 18f);
            Text(lemurianVolley, "HOST_FIRE_VOLLEY", "Fire Volley", $"<style=cIsDamage>Ignite</style>. Spit 4 fireballs for <style=cIsDamage>{Pct(2.6f)} damage</style> each.");
            foreach (var b in new[] { lemurianFireball, lemurianVolley }) Sound(b, "Play_lemurian_fireball_shoot");
            lemurianBreath = HostSkill<SkillDef>("XenoHostFlamebreath", typeof(HostFlamebreathState), "Tail", Icon("6c6da29729c86754291b87f7c59becc9", boneIcon), 7f);
            Text(lemurianBreath, "HOST_FLAMEBREATH", "Flamebreath", $"<style=cIsDamage>Ignite</style>. Breathe fire for 1.8s, dealing <style=cIsDamage>{Pct(7f)} damage per second</style> up close.");
            // No projectile prefab; the ember tracer is set on the skill instead, for five shots
            // over 5 degrees.
            wispEmbers = Projectile("XenoHostEmbers", Icon("4b2d82958a89fd24a9c6ae5c712398fa", boneIcon), 3f, null, 0.9f, count: 5, spread: 5f);
            ((HostProjectileSkillDef)wispEmbers).tracer = HostFx.EmberTracer;
            Text(wispEmbers, "HOST_EMBERS", "Embers", $"Spray 5 embers for <style=cIsDamage>{Pct(0.9f)} damage</style> each.");
            Sound(wispEmbers, "Play_wisp_attack_fire");
            Sprite wispIcon = Icon("02c1565130605c546b28595442614144", boneIcon);
            GameObject cannonCharge = Load<GameObject>("8f0d44b1f8e77d84e887da1471dc7ead");
            // Three cannons with cooldowns from XenoTuning, each charging 0.8 s with the charge
            // effect.
            for (int i = 0; i < wispCannon.Length; i++) {
                bool searing = i == 2;
                // The i-th cannon takes the i-th cooldown; only the third, searing one also lobs
                // the lava bomb.
                var skill = Projectile("XenoHostWispCannon" + i, wispIcon, XenoTuning.HostWispCannonCooldowns[i], cannon, 6f, duration: 0.3f);
                ((HostProjectileSkillDef)skill).chargeTime = 0.8f;
                ((HostProjectileSkillDef)skill).chargeEffect = cannonCharge;
                if (searing) ((HostProjectileSkillDef)skill).extraProjectile = scorchBomb;
                Text(skill, "HOST_WISP_CANNON" + i, searing ? "Searing Cannon" : "Wisp Cannon", $"Fire a blast of flame for <style=cIsDamage>{Pct(6f)} damage</style>." + (searing ? " Also lobs a <style=cIsDamage>lava bomb</style> where you aim." : ""));
                Sound(skill, "Play_greater_wisp_attack");
                wispCannon[i] = skill;
            }
            Sprite crabIcon = Icon("baa9601b6461f0f4b834babc86b7a46d", mortarIcon);
            // Five shells, each with its XenoTuning cooldown; SkillsFor indexes them by Form.
            for (int i = 0; i < artillery.Length; i++) {
                bool bombardment = i == 4;
                // Indexes 0 to 3 arc one shell in 0.6 s; index 4 rains 8 shells across a 7 m
                // radius in 1.2 s.
                var skill = Projectile("XenoHostArtillery" + i, bombardment ? crabIcon : mortarIcon, XenoTuning.HostArtilleryCooldowns[i], crabBomb, 3f, bombardment ? 8 : 1, 0f, !bombardment, bombardment ? 7f : 0f, bombardment ? 1.2f : 0.6f);
                Text(skill, "HOST_ARTILLERY" + i, bombardment ? "Bombardment" : "Artillery", bombardment ? $"Call down {8} shells where you aim for <style=cIsDamage>{Pct(3f)} damage</style> each." : $"Lob a shell where you aim for <style=cIsDamage>{Pct(3f)} damage</style>.");
                Sound(skill, "Play_hermitCrab_attack");
                artillery[i] = skill;
            }
            jellyNova = HostSkill<SkillDef>("XenoHostNova", typeof(HostNovaState), "Body", Icon("421aa8d08892de342b326e067c177eca", dashIcon), 8f);
            Text(jellyNova, "HOST_NOVA", "Discharge", $"Release a pulse for <style=cIsDamage>{Pct(5f)} damage</style> to everything within 14m.");
            megaNova = HostSkill<SkillDef>("XenoHostMegaNova", typeof(HostMegaNovaState), "Body", Icon("64ebb23121e46b04c91cae37b4feef67", jellyNova.icon), 14f);
            Text(megaNova, "HOST_MEGA_NOVA", "Vagrant Nova", $"Charge for 2s, then explode for <style=cIsDamage>{Pct(14f)} damage</style> to everything within 28m.");
            sporeSplash = Projectile("XenoHostSpores", Icon("88df73acd04d2af468552493ab4752af", boneIcon), 7f, sporeLand, 1.5f, arc: true);
            Text(sporeSplash, "HOST_SPORES", "Spore Splash", $"Lob a splash of acid spores: enemies inside take <style=cIsDamage>{Pct(1.5f)} damage</style> per second, allies inside <style=cIsHealing>heal</style>.");
            Sound(sporeSplash, "Play_minimushroom_spore_shoot");
            // Same 40 s Brood setup as the Queen's; SummonBroodServer picks the splitting
            // Praetorian from the Gup host.
            gupBrood = ScriptableObject.CreateInstance<BroodSkillDef>();
            Configure(gupBrood, "XenoHostGupBrood", typeof(SummonBroodState), "Body", Icon("6b247d2764b1a4141b70bcd2b677ea04", brood.icon), 40f, InterruptPriority.PrioritySkill);
            Text(gupBrood, "HOST_GUP_BROOD", "Dividing Brood", $"Summon a <style=cIsUtility>Praetorian</style> that inherits <style=cIsUtility>all your items</style>. When it dies it splits into 2 Warriors, which split into 2 Drones each. Every split lasts 20s.");
            var skills = new List<SkillDef> { beetleSlam, bisonRam, pestSpit, childBlink, childBlinkBlast, claySpit, clayVolley, clayBlob,
                lemurianFireball, lemurianVolley, lemurianBreath, wispEmbers, jellyNova, megaNova, sporeSplash, gupBrood };
            skills.AddRange(wispCannon);
            skills.AddRange(artillery);
            // Registered together, the cannon and artillery arrays included.
            pack.skillDefs.Add(skills.ToArray());
        }

        private static T HostSkill<T>(string name, Type state, string machine, Sprite icon, float cooldown) where T : SkillDef {
            var skill = ScriptableObject.CreateInstance<T>();
            // Host skills use the plain Skill interrupt priority, below the core Xeno skills built
            // with PrioritySkill.
            Configure(skill, name, state, machine, icon, cooldown, InterruptPriority.Skill);
            return skill;
        }

        private static SkillDef Projectile(string name, Sprite icon, float cooldown, GameObject projectile, float damage, int count = 1, float spread = 0f, bool arc = false, float rain = 0f, float duration = 0.5f) {
            // Fills in the HostProjectileSkillDef fields that HostProjectileState reads.
            var skill = HostSkill<HostProjectileSkillDef>(name, typeof(HostProjectileState), "Tail", icon, cooldown);
            skill.projectile = projectile; skill.damage = damage; skill.count = count; skill.spread = spread;
            skill.arc = arc; skill.rainRadius = rain; skill.duration = duration;
            return skill;
        }

        /// <summary>
        /// Only projectile skills carry a sound; any other skill is left unchanged.
        /// </summary>
        private static void Sound(SkillDef skill, string sound) { if (skill is HostProjectileSkillDef p) p.sound = sound; }

        // The Xeno's acid blood with a bigger, longer-lasting pool, for the Mushrum host.
        private static GameObject BigAcid(List<GameObject> projectiles) {
            // The pool is a scaled copy of the Xeno's acid blood impact zone.
            GameObject acidBlood = XenomorphContent.AcidBloodPrefab;
            var explosion = acidBlood ? acidBlood.GetComponent<ProjectileImpactExplosion>() : null;
            // Without an impact explosion that spawns a zone there is nothing to enlarge.
            if (!explosion || !explosion.childrenProjectilePrefab) return null;
            // The pool clone is 1.6 times larger.
            var zone = PrefabAPI.InstantiateClone(explosion.childrenProjectilePrefab, "XenoHostMushrumAcidPool", true);
            zone.transform.localScale *= 1.6f;
            var dotZone = zone.GetComponent<ProjectileDotZone>();
            // The damage-over-time zone lasts twice as long.
            if (dotZone) dotZone.lifetime *= 2f;
            var zoneController = zone.GetComponent<ProjectileController>();
            if (zoneController && zoneController.ghostPrefab) {
                // The ghost is scaled too, so the visible pool matches the damaging one; it is
                // cloned unnetworked.
                var ghost = PrefabAPI.InstantiateClone(zoneController.ghostPrefab, "XenoHostMushrumAcidPoolGhost", false);
                ghost.transform.localScale *= 1.6f;
                zoneController.ghostPrefab = ghost;
            }
            var spit = PrefabAPI.InstantiateClone(acidBlood, "XenoHostMushrumAcid", true);
            // A new acid projectile whose impact spawns the bigger pool; both are added to the
            // caller's pool list.
            spit.GetComponent<ProjectileImpactExplosion>().childrenProjectilePrefab = zone;
            projectiles.Add(zone);
            projectiles.Add(spit);
            return spit;
        }

        /// <summary>The extra buttons a host brings to a form's secondary, utility or special slot.</summary>
        public static HostSkills SkillsFor(Host host, Form form) {
            var s = default(HostSkills);
            // The Facehugger never gets host skills.
            if (form == Form.Facehugger) return s;
            switch (host) {
                // Beetle only from Warrior up; a Chestburster or Drone with a Beetle host gets
                // nothing.
                case Host.Beetle: if (form >= Form.Warrior) s.secondary = beetleSlam; break;
                case Host.Bison: s.utility = bisonRam; break;
                case Host.Pest: s.secondary = pestSpit; break;
                // Child hosts blink at every form, and the blink explodes from Warrior up.
                case Host.Child: s.utility = form >= Form.Warrior ? childBlinkBlast : childBlink; break;
                // Drone spits, Warrior volleys, Praetorian and Queen lob the pot; a Chestburster
                // gets none.
                case Host.Clay: s.secondary = form == Form.Warrior ? clayVolley : form == Form.Drone ? claySpit : form >= Form.Praetorian ? clayBlob : null; break;
                case Host.Lemurian: s.secondary = form == Form.Warrior ? lemurianVolley : form == Form.Drone ? lemurianFireball : form >= Form.Praetorian ? lemurianBreath : null; break;
                case Host.Gup: if (form == Form.Queen) s.special = gupBrood; break;
                // Chestburster and Drone get embers; Warrior, Praetorian and Queen map to cannon
                // 0, 1 and 2.
                case Host.Wisp: s.secondary = form <= Form.Drone ? wispEmbers : wispCannon[(int)form - 2]; break;
                // Chestburster through Queen map straight to artillery 0 through 4.
                case Host.HermitCrab: s.secondary = artillery[(int)form]; break;
                // Queen gets the mega nova, Drone to Praetorian the small one, and Chestburster
                // none.
                case Host.Jellyfish: s.utility = form == Form.Queen ? megaNova : form >= Form.Drone ? jellyNova : null; break;
                case Host.Mushrum: s.secondary = sporeSplash; break;
                case Host.Lynx: break; // stats only, the Xeno's own kit
            }
            return s;
        }

        private static void HostStats(CharacterBody body, RecalculateStatsAPI.StatHookEventArgs args) {
            // Each bonus adds to the game's multipliers, e.g. Bison gives +15% health and +10
            // armor; Vulture, Child, Wisp, Imp and Mushrum add none here.
            switch (HostKind(body)) {
                case Host.Beetle: args.damageMultAdd += 0.15f; break;
                case Host.Bison: args.healthMultAdd += 0.15f; args.armorAdd += 10f; break;
                case Host.Pest: args.moveSpeedMultAdd += 0.12f; args.jumpPowerMultAdd += 0.3f; break;
                case Host.Clay: case Host.Lemurian: args.damageMultAdd += 0.1f; break;
                case Host.Gup: args.healthMultAdd += 0.25f; args.armorAdd += 10f; break;
                case Host.HermitCrab: args.moveSpeedReductionMultAdd += 0.1f; args.healthMultAdd += 0.12f; args.damageMultAdd += 0.1f; break;
                case Host.Jellyfish: args.jumpPowerMultAdd += 0.6f; break;
                case Host.Lynx: args.healthMultAdd += 0.08f; args.damageMultAdd += 0.08f; args.moveSpeedMultAdd += 0.05f; args.attackSpeedMultAdd += 0.05f; args.regenMultAdd += 0.1f; break;
            }
        }

        /// <summary>
        /// Imp hosts make claw hits bleed.
        /// </summary>
        public static DamageType ClawDamageType(CharacterBody body) => HostKind(body) == Host.Imp ? DamageType.BleedOnHit : DamageType.Generic;

        public static GameObject AcidPrefabFor(CharacterBody body, GameObject fallback) {
            // Mushrum hosts swap in the bigger acid pool, if it was built.
            return HostKind(body) == Host.Mushrum && HostFx.MushrumAcid ? HostFx.MushrumAcid : fallback;
        }

        public static void FlingAcid(CharacterBody body, Ray aim, float damage, bool crit, GameObject fallback) {
            // No-op without a body or a projectile manager.
            if (!body || !ProjectileManager.instance) return;
            Host host = HostKind(body);
            Form? form = FormOf(body);
            bool leaking = XenoUtil.IsLeakingAcid(body);
            GameObject fling = null;
            float scale = 1f;
            // While leaking acid, the Mushrum pool or the plain fallback is used, and Vulture
            // hosts use their acid windblade at 1.6 times damage.
            if (leaking) {
                fling = AcidPrefabFor(body, fallback);
                // Vulture's prefab wins over the Mushrum choice made just above.
                if (host == Host.Vulture && HostFx.VultureAcid) { fling = HostFx.VultureAcid; scale = 1.6f; }
            } else if (host == Host.Imp && form is >= Form.Praetorian and not Form.Facehugger && HostFx.ImpSpike) {
                fling = HostFx.ImpSpike;
                scale = 1.2f;
            }
            if (!fling) return;
            // Only the fallback and the Mushrum pool get the 120 speed override; other prefabs
            // pass -1 and keep their own speed.
            bool custom = fling != fallback && fling != HostFx.MushrumAcid; // host projectiles keep their own speed
            for (int i = 0; i < 3; i++) {
                // Three shots, each nudged off the aim by up to 0.1 of a random unit vector.
                Vector3 dir = (aim.direction + UnityEngine.Random.insideUnitSphere * 0.1f).normalized;
                // Each shot deals 35% of the damage times the scale: 20 damage with a Vulture host
                // gives 20 × 0.35 × 1.6 = 11.2 per shot.
                ProjectileManager.instance.FireProjectile(fling, aim.origin, Util.QuaternionSafeLookRotation(dir),
                    body.gameObject, damage * 0.35f * scale, 50f, crit, DamageColorIndex.WeakPoint, null,
                    custom ? -1f : 120f);
            }
        }

        // -- how each host looks --
        // Each host's tint, glow, gloss and size on the Xeno.

        private struct Look { public Color tint, glow; public float glowPower, gloss, scale; }

        private static Look LookFor(Host host, Form form) {
            // Defaults leave the material unchanged: white tint, no glow, and a negative gloss
            // that means "leave smoothness alone".
            var look = new Look { tint = Color.white, glow = Color.black, glowPower = 0f, gloss = -1f, scale = 1f };
            switch (host) {
                case Host.Beetle: look.tint = new Color(0.62f, 0.5f, 0.78f); break;          // beetle purple
                case Host.Vulture: look.tint = new Color(0.82f, 0.55f, 0.42f); break;        // scavenger brown
                case Host.Bison: look.tint = new Color(0.66f, 0.5f, 0.34f); look.scale = 1.08f; break;
                case Host.Pest: look.tint = new Color(0.6f, 0.78f, 0.5f); break;             // drool green
                case Host.Child: look.tint = new Color(1f, 0.85f, 0.7f); look.glow = new Color(1f, 0.5f, 0.12f); look.glowPower = 2.5f; break;
                case Host.Clay: look.tint = new Color(0.32f, 0.24f, 0.18f); look.gloss = 1f; break; // dark drenched armour
                case Host.Lemurian: look.tint = form <= Form.Drone ? new Color(0.5f, 0.62f, 1f) : new Color(1f, 0.62f, 0.32f); break;
                case Host.Gup: look.tint = new Color(1f, 0.62f, 0.28f); look.glow = new Color(1f, 0.45f, 0.1f); look.glowPower = 0.8f; look.gloss = 1f; break;
                case Host.Wisp: look.tint = new Color(0.85f, 0.62f, 0.5f); look.glow = new Color(1f, 0.35f, 0.08f); look.glowPower = 1.2f; break;
                case Host.HermitCrab: look.tint = new Color(0.9f, 0.58f, 0.48f); break;
                case Host.Imp: look.tint = new Color(0.85f, 0.32f, 0.36f); break;
                case Host.Jellyfish: look.tint = new Color(0.7f, 0.62f, 1f); look.glow = new Color(0.55f, 0.45f, 1f); look.glowPower = 1.8f; break;
                case Host.Mushrum: look.tint = new Color(0.72f, 0.8f, 0.5f); break;           // mossy green-grey
                case Host.Lynx: look.tint = new Color(0.88f, 0.78f, 0.62f); break;
            }
            return look;
        }

        // Tinted copies of a material, cached per source material, host and whether the form is grown.
        private static readonly Dictionary<(Material, Host, bool), Material> tinted = new();

        private static Material Tint(Material source, Host host, Form form, Look look) {
            // Grown means Warrior, Praetorian or Queen; the cache key keeps only this flag, not
            // the exact form.
            bool grown = form >= Form.Warrior && form != Form.Facehugger;
            var key = (source, host, grown);
            // A cached copy is reused only while it still exists as a Unity object.
            if (tinted.TryGetValue(key, out Material cached) && cached) return cached;
            var m = new Material(source);
            m.name = source.name + "_" + host;
            // The tint multiplies the existing colour; glow and gloss are written only when the
            // material has those properties.
            if (m.HasProperty("_Color")) m.SetColor("_Color", m.GetColor("_Color") * look.tint);
            if (look.glowPower > 0f) {
                if (m.HasProperty("_EmColor")) m.SetColor("_EmColor", look.glow);
                if (m.HasProperty("_EmPower")) m.SetFloat("_EmPower", look.glowPower);
            }
            if (look.gloss >= 0f) {
                if (m.HasProperty("_Smoothness")) m.SetFloat("_Smoothness", look.gloss);
                if (m.HasProperty("_SpecularStrength")) m.SetFloat("_SpecularStrength", 1f);
                if (m.HasProperty("_SpecularExponent")) m.SetFloat("_SpecularExponent", 4f);
            }
            tinted[key] = m;
            return m;
        }

        public static void ApplyHostLook(CharacterBody body, Transform model, Host host, Form form) {
            // Bodies with no host keep their untinted materials.
            if (!model || host == Host.None) return;
            Look look = LookFor(host, form);
            var characterModel = model.GetComponent<CharacterModel>();
            // Every renderer entry with a material gets the tinted copy, in the model's list and
            // on the renderer itself.
            if (characterModel && characterModel.baseRendererInfos != null) for (int i = 0; i < characterModel.baseRendererInfos.Length; i++) {
                var info = characterModel.baseRendererInfos[i];
                if (!info.defaultMaterial) continue;
                info.defaultMaterial = Tint(info.defaultMaterial, host, form, look);
                characterModel.baseRendererInfos[i] = info;
                // Sets the shared material directly so the renderer shows the tint at once.
                if (info.renderer) info.renderer.sharedMaterial = info.defaultMaterial;
            }
            // Only Bison changes size, by 8%.
            if (look.scale != 1f) model.localScale *= look.scale;
            // the mouth, else the head, else the model itself
            var childLocator = model.GetComponent<ChildLocator>();
            // The mouth is tried first, then the head, then the model itself.
            Transform head = childLocator ? (childLocator.FindChild("MuzzleMouth") ?? childLocator.FindChild("Head")) : null;
            if (!head) head = model;
            switch (host) {
                // Each hitbox under the model grows by 35%, including inactive ones.
                case Host.Gup: // every hitbox of the model grows for the Gup's wide maw
                    foreach (HitBoxGroup group in model.GetComponentsInChildren<HitBoxGroup>(true)) {
                        if (group.hitBoxes == null) continue;
                        foreach (HitBox box in group.hitBoxes) if (box) box.transform.localScale *= 1.35f;
                    }
                    break;
                case Host.Pest: AddDrool(head, form); break;            // a constant drip
                case Host.Wisp: AddWispFire(head, form); break;         // a flame over the head
            }
        }

        private static void AddDrool(Transform head, Form form) {
            // the acid impact effect's particle material
            ParticleSystemRenderer acidRenderer = XenomorphContent.AcidImpactEffect ?
                XenomorphContent.AcidImpactEffect.GetComponentInChildren<ParticleSystemRenderer>(true) : null;
            // The drip is parented to the head but simulates in world space, so drops fall away
            // from it.
            var drool = new GameObject("XenoHostDrool");
            drool.transform.SetParent(head, false);
            var ps = drool.AddComponent<ParticleSystem>();
            // Stopped and cleared before its modules are set, then played once configured.
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            // Chestbursters drip smaller drops, 0.05 against 0.09 for other forms.
            float scale = form == Form.Chestburster ? 0.05f : 0.09f;
            var main = ps.main;
            main.startLifetime = 0.9f;
            main.startSpeed = 0.1f;           // it hangs, then falls
            main.startSize = scale;
            main.gravityModifier = 1.2f;      // enough to fall once it leaves the lip
            main.startColor = new Color(0.75f, 1f, 0.3f, 0.9f);
            main.simulationSpace = ParticleSystemSimulationSpace.World; // a drip must not follow the head
            main.maxParticles = 40;
            var emission = ps.emission;
            // About 7 drops a second living 0.9 s keeps around 6 alive, well under the 40 cap.
            emission.rateOverTime = 7f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = scale;
            var r = drool.GetComponent<ParticleSystemRenderer>();
            if (r && acidRenderer && acidRenderer.sharedMaterial) r.sharedMaterial = acidRenderer.sharedMaterial;
            ps.Play();
        }

        // The Wisp's flame: a particle system over the head using the game's own fire material.
        private static void AddWispFire(Transform head, Form form) {
            if (!WispFireMaterial) return; // the material didn't resolve: better no flame than a solid box
            // Chestburster 0.5; otherwise 1 plus 0.15 per form step past Drone: Drone 1, Warrior
            // 1.15, Praetorian 1.3, Queen 1.45.
            float scale = form == Form.Chestburster ? 0.5f : 1f + 0.15f * ((int)form - 1);
            var flame = new GameObject("XenoHostWispFire");
            flame.transform.SetParent(head, false);
            flame.transform.localPosition = Vector3.zero;
            var ps = flame.AddComponent<ParticleSystem>();
            ps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            var main = ps.main;
            // Short-lived particles, 0.35 to 0.7 s, each at a random start rotation.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.35f, 0.7f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0.8f * scale, 1.8f * scale);
            main.startSize = new ParticleSystem.MinMaxCurve(0.35f * scale, 0.7f * scale);
            main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            main.startColor = new Color(1f, 0.65f, 0.35f, 0.9f);
            // Negative gravity makes the flames drift upward.
            main.gravityModifier = -0.3f;
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.maxParticles = 60;
            var emission = ps.emission;
            emission.rateOverTime = 28f;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.2f * scale;
            var size = ps.sizeOverLifetime;
            size.enabled = true;
            // Each particle shrinks linearly to a tenth of its size over its life.
            size.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 1f, 1f, 0.1f));
            flame.GetComponent<ParticleSystemRenderer>().sharedMaterial = WispFireMaterial;
            ps.Play();
        }

        /// <summary>
        /// The recorded host body index, or None for an unknown or null master.
        /// </summary>
        public static BodyIndex HostOf(CharacterMaster master) => master && hosts.TryGetValue(master, out HostRecord r) ? r.host : BodyIndex.None;
        /// <summary>
        /// True between a latch and its burst, while the record's flag is set.
        /// </summary>
        public static bool HasPendingBurst(CharacterMaster master) => master && hosts.TryGetValue(master, out HostRecord r) && r.pendingBurst;

        /// <summary>
        /// One record per master, weak-keyed so it goes with the master; it outlives body swaps, so
        /// every later body keeps the host.
        /// </summary>
        private static readonly ConditionalWeakTable<CharacterMaster, HostRecord> hosts = new();

        private sealed class HostRecord {
            public BodyIndex host = BodyIndex.None;
            public bool pendingBurst;
        }

        // -- the latch and the burst --

        /// <summary>Starts the latch: records the host and makes both the victim and the facehugger invulnerable until the burst.</summary>
        public static bool BeginLatchServer(CharacterBody facehugger, CharacterBody victim) {
            // Only a Facehugger with a master can latch, and only onto a victim CanHost accepts.
            if (!NetworkServer.active || !facehugger || !facehugger.master || FormOf(facehugger) != Form.Facehugger || !CanHost(facehugger, victim)) return false;
            // Creates the master's record on first use and overwrites any earlier host.
            HostRecord record = hosts.GetOrCreateValue(facehugger.master);
            record.host = victim.bodyIndex;
            record.pendingBurst = true;
            // a host can't die while its facehugger is still latched onto it
            if (victim.healthComponent) victim.healthComponent.godMode = true;
            if (facehugger.healthComponent) facehugger.healthComponent.godMode = true;
            if (XenomorphContent.AcidImpactEffect) EffectManager.SpawnEffect(XenomorphContent.AcidImpactEffect, new EffectData { origin = victim.corePosition, scale = 2f }, true);
            return true;
        }

        // The host went away or the latch was broken early: let both drop back into the world.
        public static void ReleaseLatchServer(CharacterBody facehugger, CharacterBody victim) {
            // Only lifts the invulnerability; the host record is left as it is.
            if (!NetworkServer.active) return;
            if (victim && victim.healthComponent) victim.healthComponent.godMode = false;
            if (facehugger && facehugger.healthComponent) facehugger.healthComponent.godMode = false;
        }

        /// <summary>The host is killed and the facehugger bursts out as a Chestburster on top of it; hostless (a stage running out) it just transforms.</summary>
        public static void CompleteFacehugServer(CharacterBody facehugger, CharacterBody victim) {
            // Acts only on a Facehugger-form body with a master.
            if (!NetworkServer.active || !facehugger || !facehugger.master || FormOf(facehugger) != Form.Facehugger) return;
            CharacterMaster master = facehugger.master;
            HostRecord record = hosts.GetOrCreateValue(master);
            // Cleared first, so FinishPendingBurstServer cannot run the burst twice.
            record.pendingBurst = false;
            if (facehugger.healthComponent) facehugger.healthComponent.godMode = false;
            bool alive = victim && victim.healthComponent && victim.healthComponent.alive;
            // A host is recorded here only when none was recorded at the latch and the victim
            // still qualifies.
            if (alive && record.host == BodyIndex.None && CanHost(facehugger, victim)) record.host = victim.bodyIndex;
            // A live Newt clears the host record and jumps straight to the Queen body; it is not
            // killed.
            if (alive && IsNewt(victim)) {
                record.host = BodyIndex.None; // the Newt skips straight to Queen, no chestburster
                XenomorphMain.LogInfo("Life Cycle: facehugged the Newt, straight to Queen.");
                master.TransformBody(BodyNames[(int)Form.Queen]);
                return;
            }
            if (alive) {
                Vector3 at = victim.corePosition;
                if (XenomorphContent.AcidImpactEffect) EffectManager.SpawnEffect(XenomorphContent.AcidImpactEffect, new EffectData { origin = at, scale = 4f }, true);
                // The facehugger is moved onto the host's feet, 0.2 m up, before the host dies and
                // the body is swapped.
                if (facehugger.characterMotor) facehugger.characterMotor.Motor.SetPositionAndRotation(victim.footPosition + Vector3.up * 0.2f, facehugger.gameObject.transform.rotation, true);
                // Invulnerability is lifted before the kill, which is credited to the facehugger.
                victim.healthComponent.godMode = false;
                victim.healthComponent.Suicide(facehugger.gameObject, facehugger.gameObject, DamageType.Generic);
            }
            // Also the path with no live victim, so a burst after a stage ends still makes a
            // Chestburster.
            master.TransformBody(BodyNames[(int)Form.Chestburster]);
        }

        // The stage ended while latched: the channel never completes, so the burst happens now.
        public static void FinishPendingBurstServer(CharacterBody facehugger) {
            // Does nothing unless a latch is still pending for this master.
            if (!HasPendingBurst(facehugger ? facehugger.master : null)) return;
            XenomorphMain.LogInfo("Life Cycle: the stage ended while latched; bursting out.");
            CompleteFacehugServer(facehugger, null);
        }

        // Gives a body the host recorded for a master, as the host buff's stack count.
        private static void ApplyHostBuffServer(CharacterBody body, CharacterMaster from) {
            if (!NetworkServer.active || !body || !HostBuff) return;
            // Classified fresh each time from the stored body index.
            Host host = ClassifyHost(HostOf(from));
            // A master with no recognised host adds no stacks, so HostKind stays None.
            if (host != Host.None) body.SetBuffCount(HostBuff.buffIndex, (int)host);
        }

        // Gives a rig model the Xeno's item display rules: for each of the Xeno model's childLocator
        // entries, an anchor on the matching rig bone, oriented and scaled like the Xeno's.
        private static void AddItemDisplayAnchors(GameObject model, XenoRigBuilder.Rig rig, GameObject xenoBody, Func<string, string> boneFor) {
            // Needs the Xeno model's child locator and character model as well as the rig's own
            // model.
            Transform xenoModel = xenoBody ? xenoBody.GetComponent<ModelLocator>()?.modelTransform : null;
            var source = xenoModel ? xenoModel.GetComponent<ChildLocator>() : null;
            var sourceModel = xenoModel ? xenoModel.GetComponent<CharacterModel>() : null;
            var ownModel = model.GetComponent<CharacterModel>();
            // Without these, the form keeps its empty item display rules.
            if (!source || !sourceModel || !ownModel || transformPairsField == null) {
                XenomorphMain.LogWarning($"Life Cycle: {model.name} gets no item displays (Xeno model or child locator missing).");
                return;
            }
            var xenoMesh = xenoModel.GetComponentInChildren<SkinnedMeshRenderer>(true);
            // Sizes are compared by the spread of bone positions, each in its own model's space.
            float xenoSpan = Extent(xenoModel, xenoMesh ? xenoMesh.bones : null);
            float ownSpan = Extent(model.transform, rig.bones.Values);
            // Either model with no usable bones leaves the form without anchors.
            if (xenoSpan <= 0f || ownSpan <= 0f) return;
            // e.g. a Xeno span of 3.0 m and a chestburster span of 1.2 m give 0.4.
            float scale = ownSpan / xenoSpan; // how much bigger the form reads than the Xeno
            var locator = model.GetComponent<ChildLocator>();
            if (!locator) locator = model.AddComponent<ChildLocator>();
            // Starts from the rig's current entries, such as those SetChildren set, and merges the
            // Xeno's names into them.
            var pairs = new List<ChildLocator.NameTransformPair>((transformPairsField.GetValue(locator) as ChildLocator.NameTransformPair[]) ?? Array.Empty<ChildLocator.NameTransformPair>());
            var mainPairs = (transformPairsField.GetValue(source) as ChildLocator.NameTransformPair[]) ?? Array.Empty<ChildLocator.NameTransformPair>();
            Quaternion inverseRoot = Quaternion.Inverse(xenoModel.rotation);
            float xenoAverage = AverageScale(xenoModel);
            float ownAverage = AverageScale(model.transform);
            int anchors = 0;
            foreach (var pair in mainPairs) {
                if (!pair.transform || string.IsNullOrEmpty(pair.name)) continue;
                int existing = pairs.FindIndex(p => p.name == pair.name);
                // Entries the form already has are kept, except "Head", which is replaced by an
                // anchor.
                if (existing >= 0 && pair.name != "Head") continue; // the form's own entries stay, except the head
                // A null name from the mapper becomes an empty string, and a bone that is not
                // found skips the entry.
                Transform bone = rig.Bone(boneFor(pair.name) ?? "");
                if (!bone) continue;
                // Same orientation relative to the model as the Xeno's anchor, scaled by the size ratio.
                var anchor = new GameObject("ItemAnchor" + pair.name).transform;
                anchor.SetParent(bone, false);
                anchor.localPosition = Vector3.zero;
                // Keeps the Xeno anchor's rotation relative to its model root, now relative to
                // this model's root.
                anchor.rotation = model.transform.rotation * (inverseRoot * pair.transform.rotation);
                float local = AverageScale(pair.transform) / xenoAverage;
                // Scales the anchor's world size to the Xeno anchor's relative size times the span
                // ratio, divided by the bone's own scale: local 1, ratio 0.4, bone scale 2 gives
                // 0.2.
                anchor.localScale = Vector3.one * (local * scale * ownAverage / AverageScale(bone));
                var mirrored = new ChildLocator.NameTransformPair { name = pair.name, transform = anchor };
                if (existing >= 0) pairs[existing] = mirrored; else pairs.Add(mirrored);
                anchors++;
            }
            // Written back as a whole new array through reflection.
            transformPairsField.SetValue(locator, pairs.ToArray());
            // The Xeno's rules are shared as they are; they find the anchors by the same entry
            // names.
            ownModel.itemDisplayRuleSet = sourceModel.itemDisplayRuleSet;
            XenomorphMain.LogInfo($"Life Cycle: {model.name} item displays on {anchors} anchors, {scale:0.###}x the Xeno's size");
        }

        // The diagonal of the bones' bounds, in the root's own local space.
        private static float Extent(Transform root, IEnumerable<Transform> bones) {
            // A null bone list gives 0, which the caller treats as no anchors.
            if (bones == null) return 0f;
            Bounds range = default;
            // "seen" is true once one bone has been seen. With no usable bones, the extent is 0.
            bool seen = false;
            foreach (var bone in bones) {
                if (!bone) continue;
                // Each bone position is taken into the root's local space before being bounded.
                Vector3 local = root.InverseTransformPoint(bone.position);
                if (!seen) { range = new Bounds(local, Vector3.zero); seen = true; }
                else range.Encapsulate(local);
            }
            return seen ? range.size.magnitude : 0f;
        }

        private static float AverageScale(Transform t) {
            // Absolute values, so a mirrored axis counts the same as a plain one.
            Vector3 s = t.lossyScale;
            return (Mathf.Abs(s.x) + Mathf.Abs(s.y) + Mathf.Abs(s.z)) / 3f;
        }

        // -1 for a left-side name, 1 for a right-side one, 0 for neither.
        private static int Side(string name) {
            // Spelled-out or abbreviated sides win over any suffix.
            if (name.Contains("Left") || name.Contains("Lft")) return -1;
            if (name.Contains("Right") || name.Contains("Rgt")) return 1;
            // A trailing "End" is dropped first, so "HandLEnd" reads as left through its trailing
            // L; the match is case-sensitive.
            string trimmed = name.EndsWith("End") ? name.Substring(0, name.Length - 3) : name;
            if (trimmed.EndsWith("L")) return -1;
            if (trimmed.EndsWith("R")) return 1;
            return 0;
        }

        /// <summary>
        /// Maps a tail name to one of three rig tail bones.
        /// </summary>
        private static int TailSegment(string name) {
            string digits = "";
            // Every digit in the name is joined in order, so "Tail1_2" reads as 12.
            foreach (char c in name) if (char.IsDigit(c)) digits += c;
            if (digits.Length == 0 || !int.TryParse(digits, out int n)) return 3; // names without a number sit at the tail tip
            // 1 to 8 give segment 1, 9 to 16 segment 2, anything higher segment 3; "Tail12" gives
            // b_Tail02.
            return n <= 8 ? 1 : n <= 16 ? 2 : 3;
        }

        /// <summary>
        /// Expects the lower-cased name.
        /// </summary>
        private static bool IsArm(string l) => l.Contains("arm") || l.Contains("hand") || l.Contains("claw") || l.Contains("shoulder") || l.Contains("finger");

        // The chestburster's bone for an item anchor: tail, head, neck, upper arms, or else the spine.
        private static string BursterItemBone(string name) {
            // Matching order matters: tail words win over head words, and head words over side
            // checks.
            string l = name.ToLowerInvariant();
            // The segment number makes "b_Tail01" to "b_Tail03".
            if (l.Contains("tail")) return "b_Tail0" + TailSegment(name);
            if (l.Contains("head") || l.Contains("mouth") || l.Contains("jaw") || l.Contains("muzzle") || l.Contains("crest")) return "b_Head";
            if (l.Contains("neck")) return "b_Neck";
            int side = Side(name);
            // A sided arm name goes to the upper arm, e.g. "UpperArmL" to b_UpperArmLft.
            if (side != 0 && IsArm(l)) return side < 0 ? "b_UpperArmLft" : "b_UpperArmRgt";
            // Torso names go to the neck rather than the spine.
            if (l.Contains("chest") || l.Contains("spine") || l.Contains("tube") || l.Contains("back")) return "b_Neck";
            return "b_Spine01";
        }

        // The facehugger's bone for an item anchor: tail, a front or rear leg for sided limbs, or else the body.
        private static string FacehuggerItemBone(string name) {
            string l = name.ToLowerInvariant();
            if (l.Contains("tail")) return "b_Tail0" + TailSegment(name);
            int side = Side(name);
            // Names with no side fall through to the body.
            if (side != 0) {
                string lr = side < 0 ? "L" : "R";
                // Checked before IsArm, which would also match "shoulder" and "upperarm", so these
                // go to the front leg's first bone, e.g. "ShoulderR" to b_LegR1_1.
                if (l.Contains("shoulder") || l.Contains("upperarm")) return $"b_Leg{lr}1_1";
                if (IsArm(l)) return $"b_Leg{lr}1_2";
                if (l.Contains("thigh")) return $"b_Leg{lr}3_1";
                if (l.Contains("calf")) return $"b_Leg{lr}3_2";
                // Feet go to the third leg's third bone; when the rig lacks it, the anchor is
                // skipped.
                if (l.Contains("foot") || l.Contains("toe")) return $"b_Leg{lr}3_3";
            }
            return "b_Body";
        }

        // Marks a brood member: who summoned it, its form, whether it splits, and when it expires.
        private sealed class BroodLink : MonoBehaviour {
            /// <summary>
            /// Cleared by OnCharacterDeathServer once the death is handled, so the member is not
            /// handled twice.
            /// </summary>
            public CharacterMaster owner;
            public Form form;
            public bool splits;
            public bool expired;
            /// <summary>
            /// A Time.fixedTime deadline set at summon time.
            /// </summary>
            public float expiresAt;
            private void FixedUpdate() {
                // Runs only on the server and only once per member.
                if (!NetworkServer.active || expired || Time.fixedTime < expiresAt) return;
                expired = true;
                CharacterMaster master = GetComponent<CharacterMaster>();
                // Marked expired first, so the death that follows does not split.
                if (master) master.TrueKill();
            }
        }

        // -- progress --

        private sealed class Progress { public int kills; }
        /// <summary>
        /// Brood deaths are handled first, whoever the killer was.
        /// </summary>
        private static void OnCharacterDeathServer(DamageReport report) {
            CharacterMaster victim = report.victimMaster;
            var link = victim ? victim.GetComponent<BroodLink>() : null;
            if (link && link.owner) {
                CharacterBody ownerBody = link.owner.GetBody();
                // One stack per member, removed only if the owner's body still has one.
                if (ownerBody && ownerBody.HasBuff(BroodBuff)) ownerBody.RemoveBuff(BroodBuff);
                // The split spawns at the dying member's feet; SplitBroodServer skips expired or
                // non-splitting members.
                if (report.victimBody) SplitBroodServer(link, report.victimBody.footPosition);
                link.owner = null;
            }
            CharacterBody attacker = report.attackerBody;
            DamageInfo info = report.damageInfo;
            Form? form = FormOf(attacker);
            // Only player-controlled Life Cycle forms count kills.
            if (!form.HasValue || info == null || !attacker.master || !attacker.master.playerCharacterMasterController) return;
            // Only headbite and Feast kills count.
            if (!DamageAPI.HasModdedDamageType(info, XenomorphDamageTypes.Headbite) && !DamageAPI.HasModdedDamageType(info, FeastDamage)) return;
            // The Queen has nowhere left to grow.
            if (form.Value == Form.Queen) return;
            Progress p = progress.GetOrCreateValue(attacker.master);
            // Capped at the form's threshold: with a threshold of 5 and 5 already stored, a sixth
            // kill leaves it at 5.
            p.kills = Mathf.Min(p.kills + 1, Threshold(form.Value));
            attacker.SetBuffCount(ProgressBuff.buffIndex, p.kills);
        }

        // Feast heals the attacker.
        private static void OnServerDamageDealt(DamageReport report) {
            // Each Feast hit heals the attacker 15% of its health, with an empty proc chain.
            if (report.damageInfo != null && report.attackerBody && DamageAPI.HasModdedDamageType(report.damageInfo, FeastDamage) && report.attackerBody.healthComponent) report.attackerBody.healthComponent.HealFraction(0.15f, default);
        }

        private static void OnBodyStartGlobal(CharacterBody body) {
            // Acts only on the server, for Life Cycle forms with a master.
            if (!NetworkServer.active || !FormOf(body).HasValue || !body.master) return;
            // Restores progress onto a new body of the same form; after an evolve the count is
            // zero and nothing is set.
            if (progress.TryGetValue(body.master, out Progress p) && p.kills > 0) body.SetBuffCount(ProgressBuff.buffIndex, p.kills);
            // Each new body of the master, brood members included, gets the recorded host again.
            ApplyHostBuffServer(body, body.master);
        }
    }
}
