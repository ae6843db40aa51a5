// Stand-in for the game's own content: one small factory that makes plain placeholders of the kind
// each user needs (bodies with their parts, masters, effects, projectiles and zones, textures,
// skills, items and item display rules), and the vanilla content pack built from it, with the
// Addressables keys and resource paths the mod loads.
using System;
using System.Collections.Generic;
using System.Linq;
using EntityStates;
using KinematicCharacterController;
using RoR2.CharacterAI;
using RoR2.ContentManagement;
using RoR2.Projectile;
using RoR2.Skills;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Object = UnityEngine.Object;

namespace RoR2
{
    public static class Placeholder
    {
        public static Texture2D Texture(string name) => new Texture2D(4, 4) { name = name };

        public static Sprite Icon(string name) => Sprite.Create(Texture(name), new Rect(0, 0, 4, 4), new Vector2(0.5f, 0.5f));

        public static Material Material(string name)
        {
            var material = new Material(Shader.Find("Hopoo Games/Deferred/Standard")) { name = name };
            material.SetColor("_Color", Color.white);
            material.SetTexture("_MainTex", Texture(name + "Diffuse"));
            material.SetTexture("_NormalTex", null);
            material.SetTexture("_EmTex", null);
            material.SetFloat("_EmPower", 0f);
            return material;
        }

        public static T Asset<T>(string name) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            asset.name = name;
            return asset;
        }

        public static SkillDef Skill(string name, string state, string machine, float cooldown, InterruptPriority priority, bool combat = true)
        {
            var skill = Asset<SkillDef>(name);
            skill.skillName = name;
            skill.skillNameToken = name.ToUpperInvariant() + "_NAME";
            skill.skillDescriptionToken = name.ToUpperInvariant() + "_DESCRIPTION";
            skill.activationState = new SerializableEntityStateType(state);
            skill.activationStateMachineName = machine;
            skill.baseRechargeInterval = cooldown;
            skill.interruptPriority = priority;
            skill.isCombatSkill = combat;
            skill.icon = Icon("tex" + name + "Icon");
            return skill;
        }

        public static SkillFamily Family(string name, params SkillDef[] skills)
        {
            var family = Asset<SkillFamily>(name);
            family.variants = skills.Select(s => new SkillFamily.Variant { skillDef = s, viewableNode = new ViewablesCatalog.Node(s.skillNameToken, false) }).ToArray();
            return family;
        }

        // A slot on the body holding a one-skill family.
        public static GenericSkill Slot(GameObject body, string slotName, SkillFamily family)
        {
            var slot = body.AddComponent<GenericSkill>();
            slot.skillName = slotName;
            typeof(GenericSkill).GetField("_skillFamily", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(slot, family);
            return slot;
        }

        public static GameObject Effect(string name) => PlayerLoop.AsAsset(() =>
        {
            var effect = new GameObject(name);
            effect.AddComponent<EffectComponent>();
            return effect;
        });

        // An effect with a particle system on a child, as fire and acid effects have.
        public static GameObject ParticleEffect(string name) => PlayerLoop.AsAsset(() =>
        {
            var effect = Effect(name);
            var particles = new GameObject("Particles");
            particles.transform.SetParent(effect.transform, false);
            particles.AddComponent<ParticleSystem>();
            particles.GetComponent<ParticleSystemRenderer>().sharedMaterial = Material("mat" + name);
            return effect;
        });

        // A lingering zone that burns what stands in it.
        public static GameObject Zone(string name, float radius, float lifetime) => PlayerLoop.AsAsset(() =>
        {
            var zone = new GameObject(name);
            zone.AddComponent<ProjectileController>().ghostPrefab = Effect(name + "Ghost");
            zone.AddComponent<ProjectileDamage>();
            var dot = zone.AddComponent<ProjectileDotZone>();
            dot.radius = radius;
            dot.lifetime = lifetime;
            return zone;
        });

        // A projectile that flies straight (or falls, with gravity), and either explodes on impact,
        // leaving the child zone, or hits one target.
        public static GameObject Projectile(string name, float speed, bool gravity, float blastRadius = 0f, GameObject child = null) => PlayerLoop.AsAsset(() =>
        {
            var projectile = new GameObject(name);
            projectile.AddComponent<ProjectileController>().ghostPrefab = Effect(name + "Ghost");
            projectile.AddComponent<ProjectileDamage>();
            projectile.AddComponent<ProjectileSimple>().desiredForwardSpeed = speed;
            projectile.AddComponent<Rigidbody>().useGravity = gravity;
            if (blastRadius > 0f)
            {
                var explosion = projectile.AddComponent<ProjectileImpactExplosion>();
                explosion.blastRadius = blastRadius;
                explosion.childrenProjectilePrefab = child;
            }
            else projectile.AddComponent<ProjectileSingleTargetImpact>();
            return projectile;
        });

        // A body: motor, input, health, team, skills and state machines on the root; under a model
        // base at the feet, the model with its renderer, hurt box, child locator and rule set.
        // Parts a model needs beyond these are added by the caller through buildModel.
        public static GameObject Body(string name, float height, Action<GameObject, CharacterBody> buildModel = null, string spawnState = null, string mainState = null, params string[] machines) => PlayerLoop.AsAsset(() =>
        {
            var go = new GameObject(name);
            var body = go.AddComponent<CharacterBody>();
            body.baseNameToken = name.ToUpperInvariant() + "_NAME";
            go.AddComponent<HealthComponent>();
            go.AddComponent<TeamComponent>();
            var capsule = go.AddComponent<CapsuleCollider>();
            capsule.height = height;
            capsule.radius = 0.5f;
            go.AddComponent<KinematicCharacterMotor>().SetCapsuleDimensions(0.5f, height, 0f);
            go.AddComponent<Rigidbody>().isKinematic = true;
            go.AddComponent<CharacterMotor>();
            go.AddComponent<InputBankTest>();
            var direction = go.AddComponent<CharacterDirection>();
            go.AddComponent<SkillLocator>();
            body.aimOriginTransform = Child(go.transform, "AimOrigin", new Vector3(0f, height * 0.4f, 0f));
            var cameraPivot = Child(go.transform, "CameraPivot", new Vector3(0f, height * 0.3f, 0f));
            go.AddComponent<CameraTargetParams>().cameraPivotTransform = cameraPivot;
            var modelBase = Child(go.transform, "ModelBase", new Vector3(0f, -height * 0.5f, 0f));
            direction.targetTransform = modelBase;
            var model = new GameObject("mdl" + name.Replace("Body", ""));
            model.transform.SetParent(modelBase, false);
            var locator = go.AddComponent<ModelLocator>();
            locator.modelTransform = model.transform;
            locator.modelBaseTransform = modelBase;

            model.AddComponent<Animator>();
            var characterModel = model.AddComponent<CharacterModel>();
            characterModel.body = body;
            characterModel.itemDisplayRuleSet = Asset<ItemDisplayRuleSet>("idrs" + name);
            model.AddComponent<ChildLocator>();
            if (buildModel != null) buildModel(model, body);
            else
            {
                var mesh = new GameObject(name + "Mesh");
                mesh.transform.SetParent(model.transform, false);
                var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = new Mesh { name = "mesh" + name };
                var material = Material("mat" + name);
                characterModel.baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material } };
                SetChildren(model, ("Head", Child(model.transform, "Head", new Vector3(0f, height * 0.9f, 0.2f))), ("Chest", Child(model.transform, "Chest", new Vector3(0f, height * 0.6f, 0f))));
                HurtBox(model, body, new Vector3(0f, height * 0.5f, 0f), 0.5f, height);
            }

            mainState = mainState ?? typeof(GenericCharacterMain).FullName;
            var main = Machine(go, "Body", spawnState ?? mainState, mainState);
            go.AddComponent<SetStateOnHurt>().targetStateMachine = main;
            var death = go.AddComponent<CharacterDeathBehavior>();
            death.deathStateMachine = main;
            var others = (machines.Length > 0 ? machines : new[] { "Weapon" }).Select(m => Machine(go, m, typeof(Idle).FullName, typeof(Idle).FullName)).ToArray();
            death.idleStateMachine = others;
            var network = go.AddComponent<NetworkStateMachine>();
            typeof(NetworkStateMachine).GetField("stateMachines", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(network, others.Prepend(main).ToArray());
            return go;
        });

        public static Transform Child(Transform parent, string name, Vector3 localPosition)
        {
            var child = new GameObject(name).transform;
            child.SetParent(parent, false);
            child.localPosition = localPosition;
            return child;
        }

        public static EntityStateMachine Machine(GameObject body, string name, string initial, string main)
        {
            var machine = body.AddComponent<EntityStateMachine>();
            machine.customName = name;
            machine.initialStateType = new SerializableEntityStateType(initial);
            machine.mainStateType = new SerializableEntityStateType(main);
            return machine;
        }

        public static void SetChildren(GameObject model, params (string name, Transform transform)[] pairs)
        {
            var field = typeof(ChildLocator).GetField("transformPairs", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic);
            var locator = model.GetComponent<ChildLocator>();
            var existing = (ChildLocator.NameTransformPair[])field.GetValue(locator);
            field.SetValue(locator, existing.Concat(pairs.Select(p => new ChildLocator.NameTransformPair { name = p.name, transform = p.transform })).ToArray());
        }

        // The model's one hurt box: a capsule on the precise-entity layer, its centre given on the
        // collider.
        public static HurtBox HurtBox(GameObject model, CharacterBody body, Vector3 centre, float radius, float height)
        {
            var box = new GameObject("HurtBox") { layer = LayerIndex.entityPrecise.intVal };
            box.transform.SetParent(model.transform, false);
            var capsule = box.AddComponent<CapsuleCollider>();
            capsule.center = centre;
            capsule.radius = radius;
            capsule.height = height;
            var hurtBox = box.AddComponent<HurtBox>();
            hurtBox.healthComponent = body.GetComponent<HealthComponent>();
            hurtBox.isBullseye = true;
            var group = model.GetComponent<HurtBoxGroup>() ?? model.AddComponent<HurtBoxGroup>();
            hurtBox.hurtBoxGroup = group;
            group.hurtBoxes = group.hurtBoxes.Append(hurtBox).ToArray();
            group.mainHurtBox = group.mainHurtBox ? group.mainHurtBox : hurtBox;
            group.bullseyeCount = group.hurtBoxes.Length;
            return hurtBox;
        }

        public static HitBoxGroup HitBoxes(GameObject model, string groupName, Transform parent, Vector3 localPosition, Vector3 size)
        {
            var box = Child(parent, groupName, localPosition);
            box.localScale = size;
            var group = model.AddComponent<HitBoxGroup>();
            group.groupName = groupName;
            group.hitBoxes = new[] { box.gameObject.AddComponent<HitBox>() };
            return group;
        }

        public static GameObject Master(string name, GameObject bodyPrefab) => PlayerLoop.AsAsset(() =>
        {
            var go = new GameObject(name);
            go.AddComponent<CharacterMaster>().bodyPrefab = bodyPrefab;
            go.AddComponent<Inventory>();
            go.AddComponent<BaseAI>();
            return go;
        });

        public static ItemDisplayRule Rule(string item, string childName, float scale) => new ItemDisplayRule
        {
            ruleType = ItemDisplayRuleType.ParentedPrefab,
            followerPrefab = PlayerLoop.AsAsset(() => new GameObject("Display" + item)),
            childName = childName,
            localPos = new Vector3(0.1f, 0.2f, 0f),
            localAngles = Vector3.zero,
            localScale = Vector3.one * scale
        };
    }

    // The vanilla content the mod borrows from, registered under the keys and paths it loads.
    public static class VanillaContent
    {
        public static readonly string[] MonsterBodies =
        {
            "BeetleBody", "BeetleGuardBody", "VultureBody", "BisonBody", "VerminBody", "FlyingVerminBody", "ParentBody", "ChildBody",
            "ClayBruiserBody", "ClayGrenadierBody", "LemurianBody", "LemurianBruiserBody", "GupBody", "GipBody", "GeepBody",
            "GreaterWispBody", "WispBody", "ScorchlingBody", "HermitCrabBody", "ImpBody", "JellyfishBody", "MiniMushroomBody",
            "LynxTribeWarriorBody", "GolemBody"
        };

        public static readonly string[] SmallMonsters = { "VerminBody", "FlyingVerminBody", "WispBody", "JellyfishBody", "GupBody" };

        public static readonly string[] Items = { "ArmorPlate", "Bear", "BearVoid", "KnockBackHitEnemies", "IceRing", "FireRing", "Thorns", "Infusion", "Behemoth", "Hoof", "Syringe", "FallBoots", "CritGlassesVoid", "Tooth" };

        public static ContentPack Build()
        {
            var pack = new ContentPack { identifier = "RoR2.BaseContent" };
            // Each item is a bare ItemDef that carries only its name, with no tier, tags, icon or
            // tokens, unlike the game's item definitions.
            var items = Items.Select(n => Placeholder.Asset<ItemDef>(n)).ToArray();
            pack.itemDefs.Add(items);
            ItemDef Item(string n) => items.First(i => i.name == n);

            var commando = Placeholder.Body("CommandoBody", 1.8f, (model, body) => HumanModel(model, body));
            var commandoParams = Placeholder.Asset<CharacterCameraParams>("ccpStandard");
            commandoParams.data.idealLocalCameraPos = new BlendableVector3(new Vector3(0f, 0f, -10f));
            commando.GetComponent<CameraTargetParams>().cameraParams = commandoParams;
            SetRules(commando, (Item("ArmorPlate"), "ThighR"), (Item("Bear"), "Chest"), (Item("IceRing"), "Head"), (Item("Thorns"), "Chest"),
                (Item("FireRing"), "Base"), (Item("Behemoth"), ""), (Item("Hoof"), "CalfL"), (Item("FallBoots"), "CalfL,CalfR"), (Item("CritGlassesVoid"), "Head,Head"));
            var merc = Placeholder.Body("MercBody", 1.8f, (model, body) => HumanModel(model, body));
            SetRules(merc, (Item("Thorns"), "Chest"), (Item("FireRing"), "Head"), (Item("Infusion"), "Pelvis"), (Item("KnockBackHitEnemies"), "Head"),
                (Item("BearVoid"), "Chest"), (Item("Syringe"), "Chest"), (Item("Tooth"), "Chest,Chest,Chest,Chest"));

            var bodies = new List<GameObject> { commando, merc };
            // Every monster is the same 1.8-high body with the default mesh, one hurt box and Head
            // and Chest children, whatever the size and parts of the game's monster.
            bodies.AddRange(MonsterBodies.Select(n => Placeholder.Body(n, 1.8f)));
            // Sturdy enough to take a few hits; the small ones fall to one big bite.
            foreach (var monster in bodies.Skip(2))
            {
                monster.GetComponent<CharacterBody>().baseMaxHealth = SmallMonsters.Contains(monster.name) ? 50f : 300f;
            }
            var newt = Placeholder.Body("ShopkeeperBody", 2f);
            var boss = Placeholder.Body("TitanBody", 4f);
            boss.GetComponent<CharacterBody>().isChampion = true;
            var probe = Placeholder.Body("RoboBallMiniBody", 1.2f);
            probe.GetComponent<CharacterBody>().bodyFlags |= CharacterBody.BodyFlags.Mechanical;
            bodies.AddRange(new[] { newt, boss, probe });
            pack.bodyPrefabs.Add(bodies.ToArray());
            var masters = new[] { Placeholder.Master("MercMonsterMaster", merc), Placeholder.Master("LemurianMaster", bodies.First(b => b.name == "LemurianBody")) };
            pack.masterPrefabs.Add(masters);
            pack.buffDefs.Add(RoR2Content.Buffs.All);

            LegacyResourcesAPI.catalog["Prefabs/CharacterBodies/CommandoBody"] = commando;
            foreach (var master in masters) LegacyResourcesAPI.catalog["Prefabs/CharacterMasters/" + master.name] = master;
            Addressables.catalog["64ee0a4463fdfdc41ac7a06c8f5f2f0f"] = commando;
            Addressables.catalog["609884225de8fa04eab2950d21322a6a"] = merc;

            // The host effects and projectiles the Life Cycle borrows.
            foreach (var key in new[] { "d9cbb9db8a4992e49b933ab13eea4f9c", "a75df208a4591934fa5fa0596d0a96de", "003a150e4688a374b974c65052ccc56e",
                "6a1db35d61cc56a43b07e754fb24e804", "9b595cb69a2121943935eb6706764b30", "b78f4cf3a1640094bbe37fc24a7fc5a7", "5f67dec56f5d30049a90a0e7127f27dd",
                "8d7eb1c82e5323447b5e1a50b37e8476", "c84712c8fe578334582dc04fdfc31345", "0c42c1ede3c560949b81b830428be207", "6bda94fe8718f154aad87298c7351f77",
                "8f0d44b1f8e77d84e887da1471dc7ead" })
            {
                // Each effect is an empty object with only an EffectComponent, named from the
                // first six characters of its key, so none of the game effect's visuals or sounds
                // are present.
                Addressables.catalog[key] = Placeholder.Effect("fx" + key.Substring(0, 6));
            }
            Addressables.catalog["d4235128b744b0a47a30b56944c29fde"] = Placeholder.ParticleEffect("fxFlamebreath");
            Addressables.catalog["95aa818a47d7e564eb5cccdbfd61791a"] = Placeholder.Material("matWispFire");
            var projectiles = new (string key, string name, float speed, bool gravity, float radius, GameObject child)[]
            {
                ("5babd0aad4d1df745842603d90dd2036", "CrocoSpit", 60f, false, 0f, null),
                ("92e2bb994d72a2345a9ab4f1be78a047", "ClayPotProjectile", 30f, true, 6f, null),
                ("b764c5c70ccd95d42b64dd95b0654b13", "LemurianFireball", 60f, false, 0f, null),
                ("f9a8b9fb73c584944ad2375699284f9f", "WispCannon", 80f, false, 4f, null),
                ("af3ea324a10f9d645a4763e121298452", "ScorchBomb", 30f, true, 5f, null),
                ("25c3f321c934adf4cb0f223f62be964a", "HermitCrabBomb", 30f, true, 4f, null),
                ("34d10c0e534c1cd4ab60660d034f6b88", "WindbladeProjectile", 50f, false, 0f, null),
                ("7155ff8b6a945144d8d374f63d2b714e", "SporeGrenadeProjectile", 30f, true, 3f, Placeholder.Zone("SporeGrenadeDotZone", 4f, 4f)),
            };
            foreach (var p in projectiles)
            {
                // A projectile keeps only its speed, gravity, blast radius and child zone, and
                // hits with whatever damage it is fired with. None of the game projectile's own
                // behaviour or visuals is present.
                var prefab = Placeholder.Projectile(p.name, p.speed, p.gravity, p.radius, p.child);
                Addressables.catalog[p.key] = prefab;
                pack.projectilePrefabs.Add(p.child ? new[] { prefab, p.child } : new[] { prefab });
            }
            // The vanilla skills whose icons the host skills borrow.
            foreach (var key in new[] { "02c1565130605c546b28595442614144", "0572aa769e9f2bc4e81e1c347112245d", "108a29766a63e474abd10a350f119ce4",
                "12175e9044dad4645a87cc48bc77521e", "35dc345dec6e2324d951b6854ea91342", "3baf6125a921d6d4686fe2c426dcde65", "421aa8d08892de342b326e067c177eca",
                "4b2d82958a89fd24a9c6ae5c712398fa", "58becd87ec86dcd4bb74bd4a65d3b218", "64ebb23121e46b04c91cae37b4feef67", "6b247d2764b1a4141b70bcd2b677ea04",
                "6c6da29729c86754291b87f7c59becc9", "82994cde3dec54d4483e37f8faf3faf2", "88df73acd04d2af468552493ab4752af", "9f582f749ecbebd4da85a57949027df5",
                "a0ce8af9b1b079442a4e4fd3fbfbae61", "ad054fb2ad8376d48b450c0a121d3bdc", "baa9601b6461f0f4b834babc86b7a46d", "fc060d4c1b29e1445b355c9e3e4925d1" })
            {
                // Each skill enters Idle on the Weapon machine with a one-second cooldown, so only
                // its icon and tokens stand in for the game's skill. Activating one does nothing.
                Addressables.catalog[key] = Placeholder.Skill("sd" + key.Substring(0, 6), typeof(Idle).FullName, "Weapon", 1f, InterruptPriority.Any);
            }

            // These entity-state statics are set directly here, while the game fills them from its
            // entity state configuration assets.
            EntityStates.Bandit2.StealthMode.enterStealthSound = "Play_bandit2_shift_enter";
            EntityStates.Bandit2.StealthMode.exitStealthSound = "Play_bandit2_shift_exit";
            EntityStates.Bandit2.StealthMode.smokeBombEffectPrefab = Placeholder.Effect("Bandit2SmokeBomb");
            EntityStates.Merc.WhirlwindBase.attackSoundString = "Play_merc_sword_swing";
            EntityStates.Merc.WhirlwindBase.swingEffectPrefab = Placeholder.Effect("MercSwordSlashWhirlwind");
            EntityStates.JellyfishMonster.JellyNova.novaEffectPrefab = Placeholder.Effect("JellyfishNova");
            return pack;
        }

        // A humanoid model with limbs that go limp as a ragdoll.
        private static void HumanModel(GameObject model, CharacterBody body)
        {
            var t = model.transform;
            var pelvis = Placeholder.Child(t, "Pelvis", new Vector3(0f, 0.9f, 0f));
            var chest = Placeholder.Child(pelvis, "Chest", new Vector3(0f, 0.4f, 0f));
            var head = Placeholder.Child(chest, "Head", new Vector3(0f, 0.4f, 0f));
            var bones = new[] { pelvis, chest, head };
            foreach (var bone in bones)
            {
                var rigidbody = bone.gameObject.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true;
                rigidbody.mass = 10f;
                bone.gameObject.AddComponent<SphereCollider>().radius = 0.2f;
                if (bone != pelvis) bone.gameObject.AddComponent<CharacterJoint>().connectedBody = bone.parent.GetComponent<Rigidbody>();
            }
            model.AddComponent<RagdollController>().bones = bones;
            var mesh = new GameObject("Mesh");
            mesh.transform.SetParent(t, false);
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = bones;
            renderer.sharedMesh = new Mesh { name = "mesh" + model.name };
            model.GetComponent<CharacterModel>().baseRendererInfos = new[] { new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = Placeholder.Material("mat" + model.name) } };
            Placeholder.SetChildren(model, ("Pelvis", pelvis), ("Chest", chest), ("Head", head));
            Placeholder.HurtBox(model, body, new Vector3(0f, 0.9f, 0f), 0.5f, 1.8f);
        }

        // A group has one rule for each comma-separated child name.
        private static void SetRules(GameObject body, params (ItemDef item, string childName)[] rules)
        {
            var model = body.GetComponent<ModelLocator>().modelTransform.GetComponent<CharacterModel>();
            model.itemDisplayRuleSet.keyAssetRuleGroups = rules.Select(r => new ItemDisplayRuleSet.KeyAssetRuleGroup
            {
                keyAsset = r.item,
                displayRuleGroup = new DisplayRuleGroup { rules = r.childName.Split(',').Select(c => Placeholder.Rule(r.item.name, c, 0.2f)).ToArray() }
            }).ToArray();
        }
    }
}
