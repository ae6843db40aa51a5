// Stand-in for UnityEngine's particle systems: the settings the mod writes, kept as plain values, and
// whether the system is playing. Nothing is simulated or drawn.
namespace UnityEngine
{
    /// <summary>
    /// Each module getter returns a fresh struct over the system's one Settings object, so writes
    /// through any module land in that shared state.
    /// </summary>
    public enum ParticleSystemStopBehavior { StopEmittingAndClear, StopEmitting }
    public enum ParticleSystemSimulationSpace { Local, World, Custom }
    public enum ParticleSystemShapeType { Sphere = 0, Hemisphere = 2, Cone = 4, Box = 5 }

    [RequireComponent(typeof(ParticleSystemRenderer))]
    public class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public float constantMin, constantMax;
            public AnimationCurve curve;
            public MinMaxCurve(float constant) { constantMin = constantMax = constant; curve = null; }
            public MinMaxCurve(float min, float max) { constantMin = min; constantMax = max; curve = null; }
            public MinMaxCurve(float multiplier, AnimationCurve curve) { constantMin = constantMax = multiplier; this.curve = curve; }
            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MinMaxGradient
        {
            public Color colorMin, colorMax;
            public MinMaxGradient(Color color) { colorMin = colorMax = color; }
            public MinMaxGradient(Color min, Color max) { colorMin = min; colorMax = max; }
            public static implicit operator MinMaxGradient(Color color) => new MinMaxGradient(color);
        }

        // The modules are views onto the system's settings, as in Unity.
        [System.Serializable]
        public class Settings
        {
            /// <summary>
            /// These start at zero, unlike Unity, where a new system starts with non-zero lifetime,
            /// speed, size and emission rate.
            /// </summary>
            public MinMaxCurve startLifetime, startSpeed, startSize, startRotation, rateOverTime, size, gravityModifier;
            public MinMaxGradient startColor;
            public ParticleSystemSimulationSpace simulationSpace;
            public ParticleSystemShapeType shapeType;
            public float radius;
            public int maxParticles = 1000;
            public bool loop = true, playOnAwake = true, enabled;
        }

        public struct MainModule
        {
            internal Settings s;
            public MinMaxCurve startLifetime { get => s.startLifetime; set => s.startLifetime = value; }
            public MinMaxCurve startSpeed { get => s.startSpeed; set => s.startSpeed = value; }
            public MinMaxCurve startSize { get => s.startSize; set => s.startSize = value; }
            public MinMaxCurve startRotation { get => s.startRotation; set => s.startRotation = value; }
            public MinMaxGradient startColor { get => s.startColor; set => s.startColor = value; }
            public MinMaxCurve gravityModifier { get => s.gravityModifier; set => s.gravityModifier = value; }
            public ParticleSystemSimulationSpace simulationSpace { get => s.simulationSpace; set => s.simulationSpace = value; }
            public int maxParticles { get => s.maxParticles; set => s.maxParticles = value; }
            public bool loop { get => s.loop; set => s.loop = value; }
            public bool playOnAwake { get => s.playOnAwake; set => s.playOnAwake = value; }
        }

        public struct EmissionModule
        {
            internal Settings s;
            public MinMaxCurve rateOverTime { get => s.rateOverTime; set => s.rateOverTime = value; }
        }

        public struct ShapeModule
        {
            internal Settings s;
            public ParticleSystemShapeType shapeType { get => s.shapeType; set => s.shapeType = value; }
            public float radius { get => s.radius; set => s.radius = value; }
        }

        public struct SizeOverLifetimeModule
        {
            internal Settings s;
            public bool enabled { get => s.enabled; set => s.enabled = value; }
            public MinMaxCurve size { get => s.size; set => s.size = value; }
        }

        private Settings settings = new Settings();
        /// <summary>
        /// True from creation whatever playOnAwake holds, while in Unity it depends on playOnAwake
        /// and on the system being active.
        /// </summary>
        public bool isPlaying { get; private set; } = true;
        public MainModule main => new MainModule { s = settings };
        public EmissionModule emission => new EmissionModule { s = settings };
        public ShapeModule shape => new ShapeModule { s = settings };
        public SizeOverLifetimeModule sizeOverLifetime => new SizeOverLifetimeModule { s = settings };

        public void Play() => Play(true);
        public void Play(bool withChildren) => isPlaying = true;
        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);
        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior) => isPlaying = false;
    }

    public class ParticleSystemRenderer : Renderer { }
}
