// Stand-in for UnityEngine's rendering and asset types: meshes (with real normals and bounds),
// renderers, materials as property bags, textures as pixel arrays, sprites, text assets, animation
// curves and an Animator that records its parameters. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum IndexFormat { UInt16, UInt32 }
}

namespace UnityEngine
{
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verticesValue = new Vector3[0];
        public Vector3[] vertices
        {
            get => (Vector3[])verticesValue.Clone();
            set
            {
                // As the engine does: 16-bit indices can't reach past 65535, so more is refused.
                if (value.Length > 65535 && indexFormat == Rendering.IndexFormat.UInt16) { Debug.LogError("Mesh.vertices is too large. A mesh may not have more than 65535 vertices."); return; }
                verticesValue = (Vector3[])value.Clone();
            }
        }
        /// <summary>
        /// Unlike vertices, these arrays are stored and returned as the same reference, where
        /// Unity's Mesh hands out a fresh copy on every read.
        /// </summary>
        public Vector3[] normals { get; set; } = new Vector3[0];
        public Vector4[] tangents { get; set; } = new Vector4[0];
        public Vector2[] uv { get; set; } = new Vector2[0];
        public int[] triangles { get; set; } = new int[0];
        public BoneWeight[] boneWeights { get; set; } = new BoneWeight[0];
        public Matrix4x4[] bindposes { get; set; } = new Matrix4x4[0];
        public Bounds bounds { get; set; }
        public Rendering.IndexFormat indexFormat { get; set; }
        public int vertexCount => verticesValue.Length;

        public void RecalculateBounds()
        {
            if (verticesValue.Length == 0) { bounds = default; return; }
            var b = new Bounds(verticesValue[0], Vector3.zero);
            foreach (var v in verticesValue) b.Encapsulate(v);
            bounds = b;
        }

        public void RecalculateNormals()
        {
            var n = new Vector3[verticesValue.Length];
            var t = triangles;
            for (int i = 0; i + 2 < t.Length; i += 3)
            {
                var face = Vector3.Cross(verticesValue[t[i + 1]] - verticesValue[t[i]], verticesValue[t[i + 2]] - verticesValue[t[i]]);
                n[t[i]] += face;
                n[t[i + 1]] += face;
                n[t[i + 2]] += face;
            }
            normals = n.Select(v => v.normalized).ToArray();
        }

        /// <summary>
        /// Fills zero vectors, where Unity computes tangents from the normals and UVs.
        /// </summary>
        public void RecalculateTangents() => tangents = new Vector4[verticesValue.Length];
    }

    public class Renderer : Component
    {
        public bool enabled { get; set; } = true;
        public Material[] sharedMaterials { get; set; } = new Material[0];
        public Material sharedMaterial
        {
            get => sharedMaterials.Length > 0 ? sharedMaterials[0] : null;
            set => sharedMaterials = new[] { value };
        }
        /// <summary>
        /// Hands back the shared material, where Unity's material and materials make copies for
        /// this renderer on first read.
        /// </summary>
        public Material material { get => sharedMaterial; set => sharedMaterial = value; }
        public Material[] materials { get => sharedMaterials; set => sharedMaterials = value; }
        /// <summary>
        /// A zero-size box at the transform's position, where Unity gives the world-space box
        /// around the drawn geometry.
        /// </summary>
        public virtual Bounds bounds => new Bounds(transform.position, Vector3.zero);
        // Nothing is drawn; an enabled renderer on an active object counts as seen.
        public bool isVisible => enabled && gameObject.activeInHierarchy;
    }

    public class SkinnedMeshRenderer : Renderer
    {
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public Bounds localBounds { get; set; }
        public bool updateWhenOffscreen { get; set; }
    }

    public class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
        /// <summary>
        /// The same mesh as sharedMesh, where Unity's MeshFilter.mesh duplicates the shared mesh on
        /// first read.
        /// </summary>
        public Mesh mesh { get => sharedMesh; set => sharedMesh = value; }
    }


    public class Shader : Object
    {
        private static readonly Dictionary<string, Shader> shaders = new Dictionary<string, Shader>();
        public static Shader Find(string name)
        {
            // Any name yields a shader, cached per name, where Unity's Shader.Find returns null
            // for a shader it can't find.
            if (!shaders.TryGetValue(name, out var shader)) shaders[name] = shader = new Shader { name = name };
            return shader;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<string, object> properties = new Dictionary<string, object>();
        public Shader shader { get; set; }
        public int renderQueue { get; set; } = 2000;

        public Material(Shader shader) { this.shader = shader; }
        public Material(Material source)
        {
            shader = source.shader;
            name = source.name;
            renderQueue = source.renderQueue;
            foreach (var p in source.properties) properties[p.Key] = p.Value;
        }

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }

        public bool HasProperty(string name) => properties.ContainsKey(name);
        public void SetFloat(string name, float value) => properties[name] = value;
        public float GetFloat(string name) => properties.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public void SetColor(string name, Color value) => properties[name] = value;
        public Color GetColor(string name) => properties.TryGetValue(name, out var v) && v is Color c ? c : Color.white;
        public void SetTexture(string name, Texture value) => properties[name] = value;
        public Texture GetTexture(string name) => properties.TryGetValue(name, out var v) ? v as Texture : null;
    }

    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        public virtual int width { get; set; }
        public virtual int height { get; set; }
        public FilterMode filterMode { get; set; }
        public TextureWrapMode wrapMode { get; set; }
    }

    public class Texture2D : Texture
    {
        private Color32[] pixels;

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain)
        {
            this.width = width;
            this.height = height;
            // Format and mip chain are ignored and pixels are always Color32, unlike Unity, where
            // the format sets the storage.
            pixels = new Color32[width * height];
        }

        private static Texture2D white;
        public static Texture2D whiteTexture
        {
            get
            {
                if (!white)
                {
                    white = new Texture2D(4, 4) { name = "white" };
                    white.SetPixels32(Enumerable.Repeat(new Color32(255, 255, 255, 255), 16).ToArray());
                }
                return white;
            }
        }

        public void SetPixels32(Color32[] colors) => pixels = (Color32[])colors.Clone();
        public void Apply() { }
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { }
    }

    public sealed class Sprite : Object
    {
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => new Sprite { texture = texture, rect = rect, name = texture ? texture.name : "" };
    }

    public class TextAsset : Object
    {
        public TextAsset(string text) { this.text = text; }
        public string text { get; }
    }

    public struct Keyframe
    {
        public float time, value;
        public Keyframe(float time, float value) { this.time = time; this.value = value; }
    }

    public class AnimationCurve
    {
        public Keyframe[] keys;
        public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
        public static AnimationCurve Linear(float t0, float v0, float t1, float v1) => new AnimationCurve(new Keyframe(t0, v0), new Keyframe(t1, v1));
        public float Evaluate(float t)
        {
            if (keys == null || keys.Length == 0) return 0f;
            if (t <= keys[0].time) return keys[0].value;
            for (int i = 1; i < keys.Length; i++)
            {
                // Interpolates in straight lines between keys; Unity uses the keys' tangents,
                // which are zero for keys made from time and value alone.
                if (t <= keys[i].time) return Mathf.Lerp(keys[i - 1].value, keys[i].value, Mathf.InverseLerp(keys[i - 1].time, keys[i].time, t));
            }
            return keys[keys.Length - 1].value;
        }
    }

    // Records the parameters; no clips run, but each frame
    // it puts the skeleton back in its rest pose, as playing a clip rewrites the pose.
    public class Animator : Behaviour
    {
        [NonSerialized] private List<(Transform bone, Vector3 position, Quaternion rotation)> restPose;

        internal void Evaluate()
        {
            if (!enabled) return;
            if (restPose == null)
            {
                restPose = GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r => r.bones).Where(b => b).Distinct()
                    .Select(b => (b, b.localPosition, b.localRotation)).ToList();
                return;
            }
            foreach (var (bone, position, rotation) in restPose)
            {
                if (!bone) continue;
                bone.localPosition = position;
                bone.localRotation = rotation;
            }
        }

        private readonly Dictionary<string, object> parameters = new Dictionary<string, object>();
        public string[] layerNames = { "Base Layer", "Body", "Gesture, Override", "Gesture, Additive", "Pounce, Override", "Tail, Override", "Claws, Override", "Flinch" };
        public float speed { get; set; } = 1f;

        public void SetFloat(string name, float value) => parameters[name] = value;
        public void SetFloat(int id, float value) => parameters[id.ToString()] = value;
        /// <summary>
        /// The damped overload stores the target at once, where Unity moves the parameter toward it
        /// over dampTime.
        /// </summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) => parameters[name] = value;
        public float GetFloat(string name) => parameters.TryGetValue(name, out var v) && v is float f ? f : 0f;
        public float GetFloat(int id) => GetFloat(id.ToString());
        public void SetBool(string name, bool value) => parameters[name] = value;
        public void SetBool(int id, bool value) => parameters[id.ToString()] = value;
        public void SetTrigger(string name) => parameters[name] = true;
        public int GetLayerIndex(string layerName) => Array.IndexOf(layerNames, layerName);
        public void Play(string state, int layer = -1, float normalizedTime = 0f) { }
    }
}
