/*
 * Turns a line-based rig description into live bone transforms and a skinned mesh, all under one
 * new root GameObject. Build works in a fixed order. It parses every line into lists keyed by bone
 * name, then creates all bones before parenting any of them. Next it derives local offsets, bind
 * poses and normalised weights from the absolute rest positions. Last it builds the mesh and a
 * renderer that skins it against those same bones. The returned Rig keeps the root, the renderer,
 * the unpadded mesh bounds and a name-to-bone lookup for later animation.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

namespace Xenomorph
{
    // Builds a runtime SkinnedMeshRenderer from a text rig description: the bone
    // hierarchy ("j" lines: name, parent, rest position), one mesh blend-weighted over the
    // bones ("c" lines: position, uv, up to four influences), and the bind poses. The bone
    // transforms are the model's own, so an animator can drive every part with ordinary
    // localRotation writes, and the renderer skins against them.
    internal static class XenoRigBuilder
    {
        public sealed class Rig
        {
            public GameObject root;
            public SkinnedMeshRenderer renderer;
            public Bounds bounds;
            public Dictionary<string, Transform> bones = new Dictionary<string, Transform>();

            /// <summary>
            /// Returns null for a name the descriptor never declared, so callers must check before
            /// writing to the bone.
            /// </summary>
            public Transform Bone(string name)
            {
                Transform t;
                return bones.TryGetValue(name, out t) ? t : null;
            }
        }

        public static Rig Build(string text, Material material, string name)
        {
            var rig = new Rig { root = new GameObject(name) };

            // ---- parse the descriptor ----
            var order = new List<string>();
            var pos = new Dictionary<string, Vector3>();
            var par = new Dictionary<string, string>();
            var verts = new List<Vector3>();
            var uvs = new List<Vector2>();
            var infs = new List<List<KeyValuePair<string, float>>>();

            foreach (string raw in text.Split('\n'))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    continue;
                }

                // Fields must be separated by single spaces. A "j" line needs six tokens and a "c"
                // line at least six, or indexing throws.
                string[] t = line.Split(' ');
                if (t[0] == "j")
                {
                    // A bone name declared twice is added to order twice, and its parent and
                    // position come from the last declaration.
                    order.Add(t[1]);
                    par[t[1]] = t[2];
                    pos[t[1]] = new Vector3(F(t[3]), F(t[4]), F(t[5]));
                }
                else if (t[0] == "c")
                {
                    verts.Add(new Vector3(F(t[1]), F(t[2]), F(t[3])));
                    uvs.Add(new Vector2(F(t[4]), F(t[5])));
                    var w = new List<KeyValuePair<string, float>>();
                    // Influences are name/weight pairs starting at token 6, and an unpaired
                    // trailing token is ignored. For example, "c 0 1 0 0.5 0.5 spine 0.7 hip 0.3"
                    // yields spine 0.7 and hip 0.3.
                    for (int k = 6; k + 1 < t.Length; k += 2)
                    {
                        w.Add(new KeyValuePair<string, float>(t[k], F(t[k + 1])));
                    }
                    infs.Add(w);
                }
            }

            // ---- bone tree ----
            var armature = new GameObject("Armature").transform;
            armature.SetParent(rig.root.transform, false);

            // Every bone is created before any parenting, so a "j" line may name a parent declared
            // further down the file.
            foreach (string nm in order)
            {
                rig.bones[nm] = new GameObject(nm).transform;
            }

            Transform rootBone = null;
            foreach (string nm in order)
            {
                Transform bone = rig.bones[nm];
                string p = par[nm];
                Transform parent;
                // A parent of "-", or a name with no bone, attaches the bone directly to the
                // Armature.
                if (!(p != "-" && rig.bones.TryGetValue(p, out parent)))
                {
                    parent = armature;
                }

                bone.SetParent(parent, false);
                // Rest positions are absolute and new bones carry no rotation, so the local offset
                // is just the difference from the parent's rest position. A bone at (0,2,0) under
                // a parent at (0,1,0) gets (0,1,0).
                bone.localPosition = pos[nm] - (parent == armature ? Vector3.zero : pos[p]);

                // Only the first bone in declaration order that hangs off the Armature becomes the
                // renderer's root bone.
                if (parent == armature && rootBone == null)
                {
                    rootBone = bone;   // first root bone
                }
            }

            // ---- mesh ----
            var boneList = new Transform[order.Count];
            var bindposes = new Matrix4x4[order.Count];
            var boneIndex = new Dictionary<string, int>();
            for (int i = 0; i < order.Count; i++)
            {
                boneList[i] = rig.bones[order[i]];
                // With no rotations and the Armature at the root's origin, the inverse rest
                // transform reduces to a translation by minus the rest position.
                bindposes[i] = Matrix4x4.Translate(-pos[order[i]]);
                boneIndex[order[i]] = i;
            }

            var weights = new BoneWeight[verts.Count];
            for (int v = 0; v < verts.Count; v++)
            {
                List<KeyValuePair<string, float>> w = infs[v];
                var bi = new int[4];
                var ww = new float[4];
                float total = 0f;
                // Only the first four influences are kept. An influence naming an unknown bone
                // falls back to index 0, the first declared bone.
                for (int k = 0; k < 4 && k < w.Count; k++)
                {
                    bi[k] = boneIndex.TryGetValue(w[k].Key, out int idx) ? idx : 0;
                    ww[k] = w[k].Value;
                    total += ww[k];
                }

                // With no influences, or a non-positive sum, the vertex binds fully to slot 0.
                // Otherwise each weight is divided by the sum, so 0.6 and 0.2 become 0.75 and
                // 0.25.
                if (total <= 0f)
                {
                    ww[0] = total = 1f;
                }

                weights[v] = new BoneWeight
                {
                    boneIndex0 = bi[0], weight0 = ww[0] / total,
                    boneIndex1 = bi[1], weight1 = ww[1] / total,
                    boneIndex2 = bi[2], weight2 = ww[2] / total,
                    boneIndex3 = bi[3], weight3 = ww[3] / total
                };
            }

            // Vertices are unindexed, so every three consecutive "c" lines form one triangle.
            // Leftover vertices get no index: 10 vertices give 9 indices.
            int[] tris = new int[verts.Count - verts.Count % 3];
            for (int i = 0; i < tris.Length; i++)
            {
                tris[i] = i;
            }

            var mesh = new Mesh { name = name + "Mesh" };
            // 16-bit indices cannot address this many vertices, and the format has to be set
            // before the triangles are assigned.
            if (verts.Count > 65000)
            {
                mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            }

            mesh.vertices = verts.ToArray();
            mesh.uv = uvs.ToArray();
            mesh.triangles = tris;
            mesh.boneWeights = weights;
            mesh.bindposes = bindposes;
            // The descriptor carries no normals, so they are derived from the triangles. Tangents
            // are computed after them because they depend on the normals and UVs.
            mesh.RecalculateNormals();
            mesh.RecalculateTangents();
            mesh.RecalculateBounds();

            // ---- renderer ----
            var child = new GameObject(name + "Renderer");
            child.transform.SetParent(rig.root.transform, false);
            var smr = child.AddComponent<SkinnedMeshRenderer>();
            smr.sharedMesh = mesh;
            smr.bones = boneList;
            smr.rootBone = rootBone;
            smr.sharedMaterial = material;
            // With offscreen updates off, culling uses the fixed localBounds set below rather than
            // the animated pose.
            smr.updateWhenOffscreen = false;

            // The rendered local bounds must cover the mesh in its bind coordinates, so
            // recentre them on the root bone and pad them by half the mesh's size.
            Bounds local = mesh.bounds;
            local.Expand(local.size.magnitude * 0.5f);
            smr.localBounds = rootBone ? new Bounds(local.center - rootBone.localPosition, local.size) : local;

            rig.renderer = smr;
            // This is the mesh's unpadded bind-space bounds, not the padded, recentred renderer
            // bounds.
            rig.bounds = mesh.bounds;
            return rig;
        }

        private static float F(string s)
        {
            // Invariant culture makes "0.5" parse the same on every system locale. A malformed
            // number throws FormatException.
            return float.Parse(s, NumberStyles.Float, CultureInfo.InvariantCulture);
        }
    }
}
