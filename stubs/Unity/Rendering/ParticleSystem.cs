// Stand-in for Unity's ParticleSystem (the real Unity cannot be had here); only what src/ uses.
// No particles are simulated.
// The modules are views on the system, as in Unity: setting a module's value sets it on the system.
namespace UnityEngine
{
    public enum ParticleSystemGradientMode { Color, Gradient, TwoColors, TwoGradients, RandomColor }

    public class ParticleSystem : Component
    {
        /// <summary>
        /// The public m_ fields are where this stub keeps each value its modules read and write.
        /// Unity's ParticleSystem has no such public fields, so code meant to build against Unity
        /// must go through main, emission and colorOverLifetime.
        /// </summary>
        public MinMaxGradient m_StartColor = new MinMaxGradient(Color.white);
        public float m_StartSizeMultiplier = 1f;
        public int m_MaxParticles = 1000;
        public float m_RateOverTimeMultiplier = 10f;
        public float m_RateOverDistanceMultiplier;
        public bool m_ColorOverLifetimeEnabled;
        public MinMaxGradient m_ColorOverLifetime = new MinMaxGradient(new Gradient());

        public MainModule main => new MainModule(this);
        public EmissionModule emission => new EmissionModule(this);
        public ColorOverLifetimeModule colorOverLifetime => new ColorOverLifetimeModule(this);

        public struct MainModule
        {
            private readonly ParticleSystem ps;

            public MainModule(ParticleSystem ps) { this.ps = ps; }

            public MinMaxGradient startColor
            {
                get { return ps.m_StartColor; }
                set { ps.m_StartColor = value; }
            }

            public float startSizeMultiplier
            {
                get { return ps.m_StartSizeMultiplier; }
                set { ps.m_StartSizeMultiplier = value; }
            }

            public int maxParticles
            {
                get { return ps.m_MaxParticles; }
                set { ps.m_MaxParticles = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem ps;

            public EmissionModule(ParticleSystem ps) { this.ps = ps; }

            public float rateOverTimeMultiplier
            {
                get { return ps.m_RateOverTimeMultiplier; }
                set { ps.m_RateOverTimeMultiplier = value; }
            }

            public float rateOverDistanceMultiplier
            {
                get { return ps.m_RateOverDistanceMultiplier; }
                set { ps.m_RateOverDistanceMultiplier = value; }
            }
        }

        public struct ColorOverLifetimeModule
        {
            private readonly ParticleSystem ps;

            public ColorOverLifetimeModule(ParticleSystem ps) { this.ps = ps; }

            public bool enabled
            {
                get { return ps.m_ColorOverLifetimeEnabled; }
                set { ps.m_ColorOverLifetimeEnabled = value; }
            }

            public MinMaxGradient color
            {
                get { return ps.m_ColorOverLifetime; }
                set { ps.m_ColorOverLifetime = value; }
            }
        }

        public struct MinMaxGradient
        {
            public ParticleSystemGradientMode mode;
            public Color colorMin;
            public Color colorMax;
            public Gradient gradientMin;
            public Gradient gradientMax;

            public MinMaxGradient(Color color)
            {
                mode = ParticleSystemGradientMode.Color;
                colorMin = color;
                colorMax = color;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Color min, Color max)
            {
                mode = ParticleSystemGradientMode.TwoColors;
                colorMin = min;
                colorMax = max;
                gradientMin = null;
                gradientMax = null;
            }

            public MinMaxGradient(Gradient gradient)
            {
                mode = ParticleSystemGradientMode.Gradient;
                colorMin = Color.white;
                colorMax = Color.white;
                gradientMin = gradient;
                gradientMax = gradient;
            }

            public MinMaxGradient(Gradient min, Gradient max)
            {
                mode = ParticleSystemGradientMode.TwoGradients;
                colorMin = Color.white;
                colorMax = Color.white;
                gradientMin = min;
                gradientMax = max;
            }

            public Color color
            {
                get { return colorMax; }
                set { colorMax = value; }
            }

            public Gradient gradient
            {
                get { return gradientMax; }
                set { gradientMax = value; }
            }
        }
    }
}
