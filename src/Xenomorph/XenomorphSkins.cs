/*
 * Finds the Xenomorph body model's CharacterModel and ModelSkinController, builds one extra skin
 * from a text mesh file and a diffuse texture, then hands the body's skin list to the lobby
 * display model. Mesh data goes text → BuildMesh: it parses bones and triangle corners, fits a
 * Blender-to-Unity axis conversion with SolveAxisConversion against the renderer's bind poses, and
 * maps each corner's weights onto the renderer's bone indices. AddExtinction wraps that mesh and a
 * copied material in a new SkinDef, gives every existing skin a replacement back to the base mesh,
 * and appends the new skin. SetupDisplay runs last, so the display receives the array that already
 * holds the new skin.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using RoR2;
using R2API;
using UnityEngine;
using CM = global::RoR2.CharacterModel;

namespace Xenomorph
{
    /// <summary>
    /// Builds the Extinction skin: a textured variant whose mesh is read from a .meshdata
    /// text file and re-skinned onto the Xenomorph model's skeleton. Also gives the skin
    /// set to the character-select/lobby display prefab.
    /// </summary>
    internal static class XenomorphSkins
    {
        /// <summary>LanguageAPI token for the skin name.</summary>
        public const string ExtinctionNameToken = "LIAMXENOMORPH_XENOMORPH_SKIN_EXTINCTION_NAME";
        /// <summary>
        /// Stays null unless AddExtinction runs to its end; it is assigned only after the skin is
        /// built and appended.
        /// </summary>
        public static SkinDef Extinction { get; private set; }

        /// <summary>
        /// Adds skins to the Xenomorph body prefab's model and gives the display prefab
        /// the same skin set.
        /// </summary>
        public static void Setup(GameObject bodyPrefab, GameObject displayPrefab,
            TextAsset extinctionMesh, Texture2D extinctionDiffuse, Texture2D extinctionIcon)
        {
            // Each lookup is guarded so a missing component yields null instead of throwing; the
            // check below then stops the whole setup, lobby display included.
            var locator = bodyPrefab.GetComponent<ModelLocator>();
            var bodyModel = locator ? locator.modelTransform : null;
            var bodyCharacterModel = bodyModel ? bodyModel.GetComponent<CM>() : null;
            var bodySkins = bodyModel ? bodyModel.GetComponent<ModelSkinController>() : null;
            // AddExtinction and SetupDisplay both index baseRendererInfos[0], so an empty array
            // has to be rejected here.
            if (!bodyCharacterModel || !bodySkins || bodyCharacterModel.baseRendererInfos == null
                || bodyCharacterModel.baseRendererInfos.Length == 0)
            {
                XenomorphMain.LogError("Xenomorph model is missing CharacterModel/ModelSkinController; skipping skins.");
                return;
            }

            // A failed skin build is only logged; SetupDisplay still runs with whatever skins the
            // controller holds.
            if (extinctionMesh && extinctionDiffuse)
            {
                try
                {
                    AddExtinction(bodyModel, bodyCharacterModel, bodySkins,
                        extinctionMesh, extinctionDiffuse, extinctionIcon);
                }
                catch (Exception e)
                {
                    XenomorphMain.LogError($"Failed to build the Extinction skin: {e}");
                }
            }
            else
            {
                XenomorphMain.LogWarning("Extinction skin assets not in the asset bundle"
                    + " (run the ThunderKit pipeline in Unity to rebuild it). Skipping.");
            }

            // Must come after AddExtinction, because AddExtinction replaces skinController.skins
            // with a new array and the display copies that array reference.
            SetupDisplay(displayPrefab, bodyModel, bodyCharacterModel, bodySkins);
        }

        // ----- the Extinction skin

        private static void AddExtinction(Transform model, CM characterModel, ModelSkinController skinController,
            TextAsset meshData, Texture2D diffuse, Texture2D icon)
        {
            // Only the first renderer is reskinned; any other renderer infos keep their default
            // materials because the skin lists just this one.
            var info = characterModel.baseRendererInfos[0];
            var renderer = info.renderer as SkinnedMeshRenderer;
            if (!renderer || !renderer.sharedMesh)
                throw new InvalidOperationException("base renderer is not a SkinnedMeshRenderer with a mesh");

            // SkinDef.Apply and MeshReplacement.Revert both assume every target has a
            // meshReplacements entry, so the other skins get the base mesh as theirs.
            var baseMesh = renderer.sharedMesh;
            // Throws on malformed lines or numbers; the exception reaches the catch in Setup and
            // no skin is added.
            var extinctionMesh = BuildMesh(meshData.text, renderer);

            // Copying the body's default material keeps its shader; the maps below are then
            // cleared so the old normal and emission maps don't sit over the new diffuse.
            var material = new Material(info.defaultMaterial) { name = "matXenoExtinction" };
            SetTexture(material, "_MainTex", diffuse);
            SetTexture(material, "_NormalTex", null);
            SetTexture(material, "_EmTex", null);
            if (material.HasProperty("_Color")) material.SetColor("_Color", Color.white);
            if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);

            var rendererInfo = info;
            rendererInfo.defaultMaterial = material;
            rendererInfo.defaultMaterialAddress = null; // was seeded with the source material's address

            var skin = ScriptableObject.CreateInstance<SkinDef>();
            skin.name = "skinXenoExtinction";
            skin.nameToken = ExtinctionNameToken;
            // Pivot (0.5, 0.5) centres the sprite; with no icon texture the skin simply has no
            // icon.
            skin.icon = icon
                ? Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(0.5f, 0.5f))
                : null;
            skin.rootObject = model.gameObject;
            skin.baseSkins = Array.Empty<SkinDef>();
            skin.rendererInfos = new[] { rendererInfo };
            // The new mesh keeps the renderer's bone order and bind poses (see BuildMesh), so it
            // can be swapped onto the same SkinnedMeshRenderer.
            skin.meshReplacements = new[]
            {
                new SkinDef.MeshReplacement { renderer = renderer, mesh = extinctionMesh },
            };
            skin.gameObjectActivations = Array.Empty<SkinDef.GameObjectActivation>();
            skin.projectileGhostReplacements = Array.Empty<SkinDef.ProjectileGhostReplacement>();
            skin.minionSkinReplacements = Array.Empty<SkinDef.MinionSkinReplacement>();
            skin.unlockableDef = null;

            // Without this, switching from the Extinction skin to another one would keep
            // the replaced mesh instead of going back to the base mesh.
            foreach (var existing in skinController.skins)
            {
                if (!existing) continue;
                var replacements = existing.meshReplacements ?? Array.Empty<SkinDef.MeshReplacement>();
                // Skips skins that already replace this renderer, so running this twice adds no
                // second base-mesh entry.
                if (Array.Exists(replacements, r => r.renderer == renderer)) continue;
                var added = new List<SkinDef.MeshReplacement>(replacements)
                {
                    new SkinDef.MeshReplacement { renderer = renderer, mesh = baseMesh },
                };
                existing.meshReplacements = added.ToArray();
            }
            // Appended last, so existing skin indices are unchanged.
            var skins = new List<SkinDef>(skinController.skins) { skin };
            skinController.skins = skins.ToArray();

            Extinction = skin;
            LanguageAPI.Add(ExtinctionNameToken, "Extinction");
        }

        /// <summary>A copy of the source material with the texture set as diffuse and the
        /// normal and emission maps cleared, tinted with the given colour.</summary>
        internal static Material TexturedMaterial(Material source, Texture2D diffuse, Color tint, string name)
        {
            var material = new Material(source) { name = name };
            if (diffuse)
            {
                SetTexture(material, "_MainTex", diffuse);
                SetTexture(material, "_NormalTex", null);
                SetTexture(material, "_EmTex", null);
                if (material.HasProperty("_EmPower")) material.SetFloat("_EmPower", 0f);
            }
            if (material.HasProperty("_Color")) material.SetColor("_Color", tint);
            return material;
        }

        private static void SetTexture(Material material, string property, Texture texture)
        {
            if (material.HasProperty(property)) material.SetTexture(property, texture);
        }

        /// <summary>Turns a .meshdata file into a renderable mesh.</summary>
        /// <remarks>
        /// The file lists bone rest positions ("b" lines) and triangle corners ("c" lines:
        /// position, uv, then bone/weight pairs) in Blender's coordinate frame. The conversion
        /// to Unity's frame is fitted by least squares (axis permutation, signs, scale and
        /// offset) from the renderer's own bind poses.
        /// </remarks>
        internal static Mesh BuildMesh(string text, SkinnedMeshRenderer renderer, string name = null)
        {
            // Bone positions are keyed by name; a repeated "b" name keeps only its last position.
            var blenderBones = new Dictionary<string, Vector3>();
            var positions = new List<Vector3>();
            var uvs = new List<Vector2>();
            var weights = new List<List<KeyValuePair<string, float>>>();
            foreach (var raw in text.Split('\n'))
            {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] == '#') continue;
                // Fields are split on single spaces, so a double space makes an empty field and
                // shifts every field after it.
                var parts = line.Split(' ');
                if (parts[0] == "b")
                {
                    blenderBones[parts[1]] = new Vector3(F(parts[2]), F(parts[3]), F(parts[4]));
                }
                else if (parts[0] == "c")
                {
                    positions.Add(new Vector3(F(parts[1]), F(parts[2]), F(parts[3])));
                    uvs.Add(new Vector2(F(parts[4]), F(parts[5])));
                    var influences = new List<KeyValuePair<string, float>>();
                    // Pairs start at field 6 and stop when no full pair remains; a lone trailing
                    // token is ignored.
                    for (int k = 6; k + 1 < parts.Length; k += 2)
                        influences.Add(new KeyValuePair<string, float>(parts[k], F(parts[k + 1])));
                    weights.Add(influences);
                }
            }

            // boneIndex maps names to positions in renderer.bones, the order the BoneWeight
            // indices below refer to.
            var unityBones = renderer.bones;
            var bindposes = renderer.sharedMesh.bindposes;
            var boneIndex = new Dictionary<string, int>();
            var samplesB = new List<Vector3>();
            var samplesU = new List<Vector3>();
            for (int i = 0; i < unityBones.Length && i < bindposes.Length; i++)
            {
                if (!unityBones[i]) continue;
                boneIndex[unityBones[i].name] = i;
                if (!blenderBones.TryGetValue(unityBones[i].name, out var b)) continue;
                samplesB.Add(b);
                // The inverse bind pose carries the bone's origin into mesh space, giving the
                // Unity-side partner of the Blender rest position for the fit.
                samplesU.Add(bindposes[i].inverse.MultiplyPoint3x4(Vector3.zero));
            }

            var conversion = SolveAxisConversion(samplesB, samplesU, out float relativeError);
            XenomorphMain.LogInfo($"{name ?? "Extinction"} mesh: {positions.Count / 3} tris, {samplesB.Count} bones matched, fit error {relativeError:P2}");
            // The threshold is a 2% RMS residual relative to the spread of the Unity bone
            // positions.
            if (relativeError > 0.02f)
                XenomorphMain.LogWarning($"{name ?? "Extinction"} skin: Blender-to-Unity bone fit is poor; the skin may look wrong.");

            // A negative determinant means the fitted mapping is a reflection: for example,
            // swapping Y and Z with no sign flips gives determinant -scale³.
            bool mirrored = conversion.determinant < 0;
            // Unmatched bones and weightless corners are bound to the renderer's root bone when it
            // is on the renderer, else to bone 0.
            int fallbackBone = renderer.rootBone && boneIndex.TryGetValue(renderer.rootBone.name, out int root) ? root : 0;
            var vertices = new Vector3[positions.Count];
            var boneWeights = new BoneWeight[positions.Count];
            var missingBones = new HashSet<string>();
            for (int i = 0; i < positions.Count; i++)
            {
                vertices[i] = conversion.MultiplyPoint3x4(positions[i]);
                var influence = weights[i];
                // Sorting by weight descending keeps the four strongest influences, the most a
                // BoneWeight holds. Example: 0.5, 0.3, 0.1, 0.05, 0.05 keeps the first four, whose
                // sum is 0.95, so they become about 0.526, 0.316, 0.105 and 0.053.
                influence.Sort((a, b) => b.Value.CompareTo(a.Value));
                var targets = new int[4];
                var values = new float[4];
                float sum = 0f;
                for (int k = 0; k < 4 && k < influence.Count; k++)
                {
                    // TryGetValue sets targets[k] to 0 on a miss, so the fallback must be written
                    // back explicitly.
                    if (!boneIndex.TryGetValue(influence[k].Key, out targets[k]))
                    {
                        missingBones.Add(influence[k].Key);
                        targets[k] = fallbackBone;
                    }
                    values[k] = influence[k].Value;
                    sum += values[k];
                }
                // A corner with no influences or zero total weight is bound fully to the fallback
                // bone instead of dividing by zero.
                if (sum <= 0f) { targets[0] = fallbackBone; values[0] = sum = 1f; }
                boneWeights[i] = new BoneWeight
                {
                    boneIndex0 = targets[0], weight0 = values[0] / sum,
                    boneIndex1 = targets[1], weight1 = values[1] / sum,
                    boneIndex2 = targets[2], weight2 = values[2] / sum,
                    boneIndex3 = targets[3], weight3 = values[3] / sum,
                };
            }
            if (missingBones.Count > 0)
                XenomorphMain.LogWarning("Extinction skin: bones not on the renderer: " + string.Join(", ", missingBones));

            // Mirroring swaps triangle handedness.
            var triangles = new int[positions.Count];
            // Every corner is its own vertex, so the triangles are just consecutive triples:
            // corners 0,1,2 form the first, or 0,2,1 when mirrored.
            for (int i = 0; i + 2 < triangles.Length; i += 3)
            {
                triangles[i] = i;
                triangles[i + 1] = mirrored ? i + 2 : i + 1;
                triangles[i + 2] = mirrored ? i + 1 : i + 2;
            }

            var mesh = new Mesh { name = "meshXeno" + (name ?? "Extinction") };
            // 16-bit indices stop at 65535, so a larger mesh needs 32-bit ones before its vertices
            // are set.
            if (vertices.Length > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            mesh.vertices = vertices;
            mesh.uv = uvs.ToArray();
            mesh.triangles = triangles;
            mesh.boneWeights = boneWeights;
            // The renderer's own bind poses are reused so the bone indices above keep their
            // meaning.
            mesh.bindposes = bindposes;
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();
            return mesh;
        }

        /// <summary>
        /// Invariant culture makes "0.5" parse the same on every system locale; bad text throws
        /// FormatException.
        /// </summary>
        private static float F(string s) => float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);

        /// <summary>
        /// Finds scale * P * flip (P permutation, flip sign diagonal) plus offset minimising the
        /// squared error over paired sample points: for each of the 48 permutation/sign choices,
        /// scale and offset are the closed-form regression.
        /// </summary>
        private static Matrix4x4 SolveAxisConversion(List<Vector3> a, List<Vector3> b, out float relativeError)
        {
            // Six axis orders times eight sign patterns give the 48 candidates; a and b are paired
            // by index.
            var permutations = new[]
            {
                new[] { 0, 1, 2 }, new[] { 0, 2, 1 }, new[] { 1, 0, 2 },
                new[] { 1, 2, 0 }, new[] { 2, 0, 1 }, new[] { 2, 1, 0 },
            };
            var target = Mean(b);
            float total = 0f;
            foreach (var p in b) total += (p - target).sqrMagnitude;

            Matrix4x4 best = Matrix4x4.identity;
            float bestError = float.PositiveInfinity;
            foreach (var perm in permutations)
            {
                for (int signs = 0; signs < 8; signs++)
                {
                    // Bits 0, 1 and 2 of signs negate the output x, y and z; for example signs = 5
                    // flips x and z.
                    var sign = new Vector3((signs & 1) != 0 ? -1 : 1, (signs & 2) != 0 ? -1 : 1, (signs & 4) != 0 ? -1 : 1);
                    var source = new List<Vector3>(a.Count);
                    foreach (var p in a)
                        source.Add(new Vector3(sign.x * p[perm[0]], sign.y * p[perm[1]], sign.z * p[perm[2]]));
                    var sourceMean = Mean(source);
                    float sy = 0f, sx = 0f;
                    for (int i = 0; i < source.Count; i++)
                    {
                        sy += Vector3.Dot(b[i] - target, source[i] - sourceMean);
                        sx += (source[i] - sourceMean).sqrMagnitude;
                    }
                    // A non-positive sy would need a negative scale, which another sign pattern
                    // already covers with a positive one; sx is zero when all source points
                    // coincide or the list is empty.
                    if (sx <= 0f || sy <= 0f) continue;
                    // Least-squares uniform scale of the centred points, with the offset then
                    // matching the two means.
                    float scale = sy / sx;
                    var offset = target - scale * sourceMean;
                    float error = 0f;
                    for (int i = 0; i < source.Count; i++)
                        error += (scale * source[i] + offset - b[i]).sqrMagnitude;
                    if (error < bestError)
                    {
                        bestError = error;
                        best = Matrix4x4.zero;
                        for (int row = 0; row < 3; row++)
                        {
                            // Row r takes source axis perm[r] times its sign and the scale, with
                            // the offset in column 3; for perm {0,2,1} and scale 1, Unity (x, y,
                            // z) = Blender (x, z, y) + offset.
                            best[row, perm[row]] = sign[row] * scale;
                            best[row, 3] = offset[row];
                        }
                        best[3, 3] = 1f;
                    }
                }
            }
            // Square root of the residual over the target variance; with no spread in the targets
            // the error is reported as 1 (100%). If no candidate passed, the identity is returned
            // and the error comes out infinite, which triggers the warning.
            relativeError = total > 0f ? Mathf.Sqrt(bestError / total) : 1f;
            return best;
        }

        private static Vector3 Mean(List<Vector3> points)
        {
            var sum = Vector3.zero;
            foreach (var p in points) sum += p;
            return points.Count > 0 ? sum / points.Count : Vector3.zero;
        }

        // ----- creature-display prefab

        /// <summary>
        /// Gives the character-select/lobby display model a CharacterModel and a
        /// ModelSkinController sharing the body's skins, so skins preview there.
        /// </summary>
        private static void SetupDisplay(GameObject display, Transform bodyModel, CM bodyCharacterModel,
            ModelSkinController bodySkins)
        {
            // The lobby display is optional; with none, only the body prefab gets skins.
            if (!display) return;

            // The display's model root is the ancestor from which the body renderer's
            // path (relative to the body model) leads to the display's renderer.
            var renderer = bodyCharacterModel.baseRendererInfos[0].renderer;
            string bodyPath = RelativePath(bodyModel, renderer.transform);
            var displayRenderer = display.GetComponentInChildren<SkinnedMeshRenderer>(true);
            if (bodyPath == null || !displayRenderer)
            {
                XenomorphMain.LogWarning("Lobby display: couldn't match the model; skins won't preview.");
                return;
            }
            Transform displayModel = null;
            // Walks up from the renderer's parent, testing each ancestor as a model root; the walk
            // ends when one matches or the hierarchy runs out.
            for (var t = displayRenderer.transform.parent; displayModel == null; t = t.parent)
            {
                if (!t) break;
                // Example: a body path of "Armature/Body" matches the ancestor whose child
                // Armature/Body is the display's renderer.
                if (t.Find(bodyPath) == displayRenderer.transform) displayModel = t;
            }
            if (!displayModel)
            {
                XenomorphMain.LogWarning("Lobby display: no transform matches body path '" + bodyPath + "'; skins won't preview.");
                return;
            }

            var characterModel = displayModel.GetComponent<CM>();
            // An existing CharacterModel is left untouched; a new one gets the body's first
            // renderer info pointed at the display renderer, plus the body's item display rules.
            if (!characterModel)
            {
                characterModel = displayModel.gameObject.AddComponent<CM>();
                var info = bodyCharacterModel.baseRendererInfos[0];
                info.renderer = displayRenderer;
                characterModel.baseRendererInfos = new[] { info };
                characterModel.autoPopulateLightInfos = true;
                characterModel.itemDisplayRuleSet = bodyCharacterModel.itemDisplayRuleSet;
            }
            var skinController = displayModel.GetComponent<ModelSkinController>();
            if (!skinController) skinController = displayModel.gameObject.AddComponent<ModelSkinController>();
            // Assigns the same array object as the body, so both controllers list the same
            // SkinDefs in the same order.
            skinController.skins = bodySkins.skins;
        }

        /// <summary>
        /// Path from the model root to the transform, excluding the root itself
        /// (e.g. "UpperArm.L/LowerArm.L/Hand.L/Weapon"), or null when target is outside root.
        /// </summary>
        private static string RelativePath(Transform root, Transform target)
        {
            var path = new List<string>();
            // Names are inserted at the front while climbing, building the path root-first; a
            // target equal to root gives an empty path, and one outside root climbs to the top and
            // returns null.
            for (var t = target; t && t != root; t = t.parent) path.Insert(0, t.name);
            return target.IsChildOf(root) ? string.Join("/", path) : null;
        }
    }
}
