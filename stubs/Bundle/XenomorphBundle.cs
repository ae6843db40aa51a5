// Stand-in for the mod's Unity-built asset bundle (art and prefabs can't be built here): the assets
// the mod loads by name, with the parts its code looks up and blank art. The bundle's text assets
// are the data files shipped beside the bundle file.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EntityStates;
using RoR2;
using RoR2.Skills;
using UnityEngine;

namespace XenomorphAssets
{
    public static class XenomorphBundle
    {
        public const string FileName = "xenomorphassets";
        private const string Bone = "XenosBiped_";
        private const string States = "XenomorphSkills.XenomorphStates.";

        // Loading the bundle's file builds these assets.
        public static void Register()
        {
            var previous = AssetBundle.loader;
            // Unity reads a bundle's assets out of its file. Here the file is never read: a path
            // whose file name is FileName gets the assets that Build makes from the files in the
            // same folder. Any other path goes to the hook that was set before, or gives no assets
            // when there is none.
            AssetBundle.loader = path => Path.GetFileName(path) == FileName ? PlayerLoop.AsAsset(() => Build(Path.GetDirectoryName(path))) : previous?.Invoke(path) ?? new Object[0];
        }

        private static List<Object> Build(string folder)
        {
            var assets = new List<Object>();
            foreach (var file in Directory.GetFiles(folder).Where(f => f.EndsWith(".txt") || f.EndsWith(".meshdata")))
            {
                assets.Add(new TextAsset(File.ReadAllText(file)) { name = Path.GetFileNameWithoutExtension(file) });
            }
            foreach (var name in new[] { "texTailSweepIcon", "texAmbushIcon", "texAmbushBuffIcon", "texAcidBleedIcon", "texExtinctionDiffuse", "texExtinctionIcon",
                "texBursterDiffuse", "texFacehuggerDiffuse", "texDroneDiffuse", "texPraetorianDiffuse", "texQueenDiffuse" })
            {
                assets.Add(Placeholder.Texture(name));
            }
            assets.Add(Placeholder.ParticleEffect("XenoAcidImpact"));
            foreach (var name in new[] { "XenoClawHit", "XenoClawLeft", "XenoClawRight", "XenoTailHit", "XenoSwing", "XenoTailReady", "XenoBite", "XenoPounceImpact", "XenoPounceBlast" })
            {
                assets.Add(Placeholder.Effect(name));
            }
            assets.Add(Placeholder.Projectile("XenoAcidBlood", 8f, true, 1.5f, Placeholder.Zone("XenoAcidPool", 1.5f, 3f)));
            // The climb's view, pulled further back than the body's own.
            var climbCamera = Placeholder.Asset<CharacterCameraParams>("ccpXenoClimb");
            climbCamera.data.idealLocalCameraPos = new BlendableVector3(new Vector3(0f, 1f, -15f));
            assets.Add(climbCamera);
            assets.Add(XenoBody());
            assets.Add(Display());
            return assets;
        }

        // Bone name (without the prefix), parent and rest position in model space.
        private static readonly (string name, string parent, Vector3 position)[] Skeleton = BuildSkeleton();

        private static (string, string, Vector3)[] BuildSkeleton()
        {
            var bones = new List<(string, string, Vector3)>
            {
                ("ROOTSHJnt", null, new Vector3(0f, 1f, 0f)),
                ("Spine_01SHJnt", "ROOTSHJnt", new Vector3(0f, 1.3f, 0f)),
                ("Spine_02SHJnt", "Spine_01SHJnt", new Vector3(0f, 1.7f, 0f)),
                ("Head_SHJnt", "Spine_02SHJnt", new Vector3(0f, 2.2f, 0.3f)),
            };
            foreach (var (side, x) in new[] { ("l", -1f), ("r", 1f) })
            {
                bones.Add(($"{side}_Arm_ShoulderSHJnt", "Spine_02SHJnt", new Vector3(0.35f * x, 1.8f, 0f)));
                bones.Add(($"{side}_Arm_ElbowSHJnt", $"{side}_Arm_ShoulderSHJnt", new Vector3(0.45f * x, 1.45f, 0.1f)));
                bones.Add(($"{side}_Arm_HandSHJnt", $"{side}_Arm_ElbowSHJnt", new Vector3(0.5f * x, 1.1f, 0.25f)));
                bones.Add(($"{side}_Leg_HipSHJnt", "ROOTSHJnt", new Vector3(0.2f * x, 0.95f, 0f)));
                bones.Add(($"{side}_Leg_KneeSHJnt", $"{side}_Leg_HipSHJnt", new Vector3(0.22f * x, 0.5f, 0.15f)));
                bones.Add(($"{side}_Leg_AnkleSHJnt", $"{side}_Leg_KneeSHJnt", new Vector3(0.22f * x, 0.08f, -0.1f)));
                // Each back tube is a short chain: its root and two bones toward the tip.
                foreach (var (tube, y) in new[] { ("Upper", 1.9f), ("Lower", 1.6f) })
                {
                    bones.Add(($"{side}_{tube}BackTube_AuxSHJnt", "Spine_02SHJnt", new Vector3(0.2f * x, y, -0.3f)));
                    bones.Add(($"{side}_{tube}BackTube_Aux1SHJnt", $"{side}_{tube}BackTube_AuxSHJnt", new Vector3(0.2f * x, y + 0.05f, -0.45f)));
                    bones.Add(($"{side}_{tube}BackTube_Aux2SHJnt", $"{side}_{tube}BackTube_Aux1SHJnt", new Vector3(0.2f * x, y + 0.1f, -0.6f)));
                }
            }
            for (int n = 1; n <= 24; n++)
            {
                bones.Add(($"Tail{n:00}_SHJnt", n == 1 ? "ROOTSHJnt" : $"Tail{n - 1:00}_SHJnt", new Vector3(0f, 1f - 0.02f * (n - 1), -0.2f - 0.12f * (n - 1))));
            }
            return bones.ToArray();
        }

        private static Dictionary<string, Transform> Bones(Transform model)
        {
            var bones = new Dictionary<string, Transform>();
            foreach (var (name, parent, position) in Skeleton)
            {
                var parentTransform = parent == null ? model : bones[parent];
                var parentPosition = parent == null ? Vector3.zero : Skeleton.First(b => b.name == parent).position;
                bones[name] = Placeholder.Child(parentTransform, Bone + name, position - parentPosition);
            }
            return bones;
        }

        // The skinned renderer over the skeleton, bound at the rest pose.
        private static SkinnedMeshRenderer Renderer(Transform model, Dictionary<string, Transform> bones)
        {
            var mesh = new GameObject("XenoMesh");
            mesh.transform.SetParent(model, false);
            var renderer = mesh.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = Skeleton.Select(b => bones[b.name]).ToArray();
            renderer.rootBone = bones["ROOTSHJnt"];
            var shape = new Mesh { name = "meshXenomorph" };
            // The body's mesh is a single triangle with no bone weights set.
            shape.vertices = new[] { new Vector3(-0.5f, 0f, -0.5f), new Vector3(0.5f, 0f, -0.5f), new Vector3(0f, 2.4f, 0.3f) };
            shape.triangles = new[] { 0, 1, 2 };
            shape.bindposes = Skeleton.Select(b => Matrix4x4.Translate(-b.position)).ToArray();
            shape.RecalculateBounds();
            renderer.sharedMesh = shape;
            return renderer;
        }

        private static GameObject XenoBody()
        {
            var claws = Placeholder.Skill("XenoClawSwipe", States + "ClawSwipeState", "Claws", 0f, InterruptPriority.Any);
            var tailStab = Placeholder.Skill("XenoTailStab", States + "TailStabState", "Tail", 4f, InterruptPriority.Skill);
            tailStab.mustKeyPress = true;
            var pounce = Placeholder.Skill("XenoPounce", States + "XenoLeapState", "Body", 6f, InterruptPriority.PrioritySkill, false);
            pounce.mustKeyPress = true;
            var headbite = Placeholder.Skill("XenoHeadbite", States + "HeadbiteState", "Body", 8f, InterruptPriority.PrioritySkill);
            headbite.mustKeyPress = true;

            var body = Placeholder.Body("XenomorphBody", 1.8f, XenoModel, States + "SpawnState", States + "XenoBaseState", "Claws", "Tail");
            var character = body.GetComponent<CharacterBody>();
            character.baseNameToken = "LIAMXENOMORPH_XENOMORPH_NAME";
            character.subtitleNameToken = "LIAMXENOMORPH_XENOMORPH_SUBTITLE";
            character.baseMaxHealth = 160f;
            character.levelMaxHealth = 48f;
            character.baseArmor = 20f;
            character.baseRegen = 1.5f;
            character.levelRegen = 0.3f;
            character.baseMoveSpeed = 7f;
            var locator = body.GetComponent<SkillLocator>();
            locator.primary = Placeholder.Slot(body, "Primary", Placeholder.Family("XenoPrimaryFamily", claws));
            locator.secondary = Placeholder.Slot(body, "Secondary", Placeholder.Family("XenoSecondaryFamily", tailStab));
            locator.utility = Placeholder.Slot(body, "Utility", Placeholder.Family("XenoUtilityFamily", pounce));
            locator.special = Placeholder.Slot(body, "Special", Placeholder.Family("XenoSpecialFamily", headbite));
            return body;
        }

        private static void XenoModel(GameObject model, CharacterBody body)
        {
            var t = model.transform;
            var bones = Bones(t);
            var renderer = Renderer(t, bones);
            var material = Placeholder.Material("matXenomorph");
            var info = new CharacterModel.RendererInfo { renderer = renderer, defaultMaterial = material };
            model.GetComponent<CharacterModel>().baseRendererInfos = new[] { info };

            // The back tubes and the tail end carry a plain marker at their tips.
            var tips = new Dictionary<string, Transform>();
            foreach (var (name, bone) in new[] { ("TubeULEnd", "l_UpperBackTube_Aux2SHJnt"), ("TubeUREnd", "r_UpperBackTube_Aux2SHJnt"),
                ("TubeDLEnd", "l_LowerBackTube_Aux2SHJnt"), ("TubeDREnd", "r_LowerBackTube_Aux2SHJnt"), ("TailTip", "Tail24_SHJnt") })
            {
                tips[name] = Placeholder.Child(bones[bone], name, new Vector3(0f, 0f, -0.15f));
            }
            var mouth = Placeholder.Child(bones["Head_SHJnt"], "MuzzleMouth", new Vector3(0f, -0.1f, 0.3f));
            var aim = Placeholder.Child(t, "HitboxAim", new Vector3(0f, 1.3f, 0f));
            var claw = Placeholder.HitBoxes(model, "ClawSwipeHitBox", aim, new Vector3(0f, 0f, 1.25f), new Vector3(3f, 2.5f, 2.5f));
            var stab = Placeholder.HitBoxes(model, "TailStabHitBox", aim, new Vector3(0f, 0f, 2.5f), new Vector3(1.6f, 1.6f, 5f));
            var bite = Placeholder.HitBoxes(model, "HeadbiteHitbox", aim, new Vector3(0f, 0f, 1f), new Vector3(1.5f, 1.5f, 2f));

            var children = new List<(string, Transform)>
            {
                // The hit boxes double as the muzzles of their attacks' effects.
                (claw.groupName, claw.hitBoxes[0].transform), (stab.groupName, stab.hitBoxes[0].transform), (bite.groupName, bite.hitBoxes[0].transform),
                ("HitboxAim", aim), ("Head", bones["Head_SHJnt"]), ("MuzzleMouth", mouth), ("TailTip", tips["TailTip"]), ("TailEnd", tips["TailTip"]),
                ("Chest", bones["Spine_02SHJnt"]), ("TopSpine", bones["Spine_02SHJnt"]), ("Stomach", bones["Spine_01SHJnt"]), ("Hip", bones["ROOTSHJnt"]),
                ("TubeULEnd", tips["TubeULEnd"]), ("TubeUREnd", tips["TubeUREnd"]), ("TubeDLEnd", tips["TubeDLEnd"]), ("TubeDREnd", tips["TubeDREnd"]),
            };
            foreach (var (side, s) in new[] { ("L", "l"), ("R", "r") })
            {
                children.Add(("Thigh" + side, bones[s + "_Leg_HipSHJnt"]));
                children.Add(("Calf" + side, bones[s + "_Leg_KneeSHJnt"]));
                children.Add(("Foot" + side, bones[s + "_Leg_AnkleSHJnt"]));
                children.Add(("Shoulder" + side, bones[s + "_Arm_ShoulderSHJnt"]));
                children.Add(("UpperArm" + side, bones[s + "_Arm_ShoulderSHJnt"]));
                children.Add(("LowerArm" + side, bones[s + "_Arm_ElbowSHJnt"]));
                children.Add(("Hand" + side, bones[s + "_Arm_HandSHJnt"]));
                children.Add(((side == "L" ? "Left" : "Right") + "Claw", bones[s + "_Arm_HandSHJnt"]));
            }
            for (int n = 1; n <= 24; n++) children.Add(("Tail" + n, bones[$"Tail{n:00}_SHJnt"]));
            Placeholder.SetChildren(model, children.ToArray());
            // The collider's centre is off the hurt box's own transform, as the model was exported.
            Placeholder.HurtBox(model, body, new Vector3(0f, 1.2f, 0f), 0.6f, 2.4f);

            // Ragdoll bones: rigidbody, collider and joint; the first tail bone lacks a collider,
            // and the knees' joints are left unconnected (their hips have no rigidbody).
            var ragdoll = new List<Transform>();
            foreach (var name in new[] { "ROOTSHJnt", "Spine_01SHJnt", "Head_SHJnt", "l_Arm_ShoulderSHJnt", "r_Arm_ShoulderSHJnt", "l_Leg_KneeSHJnt", "r_Leg_KneeSHJnt", "Tail01_SHJnt" })
            {
                var bone = bones[name];
                var rigidbody = bone.gameObject.AddComponent<Rigidbody>();
                rigidbody.isKinematic = true;
                rigidbody.mass = 10f;
                if (name != "Tail01_SHJnt") bone.gameObject.AddComponent<SphereCollider>().radius = 0.15f;
                if (name != "ROOTSHJnt")
                {
                    var joint = bone.gameObject.AddComponent<CharacterJoint>();
                    if (!name.Contains("Knee")) joint.connectedBody = bone.parent.GetComponent<Rigidbody>();
                }
                ragdoll.Add(bone);
            }
            model.AddComponent<RagdollController>().bones = ragdoll.ToArray();
            model.AddComponent<FootstepHandler>().baseFootstepString = "Play_xeno_step";

            var skins = model.AddComponent<ModelSkinController>();
            skins.skins = new[] { Skin("skinXenoDefault", model, info), Skin("skinXenoDrone", model, Tinted(info, "matXenoDrone")), Skin("skinXenoWarrior", model, Tinted(info, "matXenoWarrior")) };
        }

        private static CharacterModel.RendererInfo Tinted(CharacterModel.RendererInfo info, string material)
        {
            info.defaultMaterial = Placeholder.Material(material);
            return info;
        }

        private static SkinDef Skin(string name, GameObject model, CharacterModel.RendererInfo info)
        {
            var skin = Placeholder.Asset<SkinDef>(name);
            skin.nameToken = name.ToUpperInvariant() + "_NAME";
            skin.rootObject = model;
            skin.rendererInfos = new[] { info };
            return skin;
        }

        // The lobby display: the same skeleton and renderer under a root, with no body.
        private static GameObject Display()
        {
            var display = new GameObject("XenomorphDisplay");
            var model = Placeholder.Child(display.transform, "mdlXenomorph", Vector3.zero);
            Renderer(model, Bones(model));
            return display;
        }
    }
}
