// Stand-in for the Unity engine's scene components: Camera, Light, ParticleSystem and
// SkinnedMeshRenderer. They hold their settings; nothing is drawn or simulated.
using System.Linq;

namespace UnityEngine
{
    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public float sqrMagnitude => x * x + y * y + z * z;

        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    }

    /// <summary>
    /// Unlike Unity's Camera.main, which returns only an enabled camera tagged MainCamera, this
    /// stub checks only the tag, so a disabled camera can still be returned.
    /// </summary>
    public sealed class Camera : Behaviour
    {
        /// <summary>The first live camera tagged MainCamera.</summary>
        public static Camera main => Object.Live.OfType<Camera>().FirstOrDefault(camera => camera.gameObject.tag == "MainCamera");

        public float farClipPlane { get; set; } = 1000f;

        /// <summary>
        /// Here the getter returns the stored array, so writing its elements changes the camera;
        /// Unity's getter gives a copy, and changes apply only when an array is assigned.
        /// </summary>
        public float[] layerCullDistances { get; set; } = new float[32];

        public bool layerCullSpherical { get; set; }

        public bool allowHDR { get; set; } = true;
    }

    public enum LightType
    {
        Spot,
        Directional,
        Point
    }

    public enum LightShadows
    {
        None,
        Hard,
        Soft
    }

    public enum LightRenderMode
    {
        Auto,
        ForcePixel,
        ForceVertex
    }

    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;

        public float range { get; set; } = 10f;

        public LightShadows shadows { get; set; }

        public LightRenderMode renderMode { get; set; }
    }

    public sealed class SkinnedMeshRenderer : Component
    {
        public bool updateWhenOffscreen { get; set; }
    }

    public sealed class ParticleSystem : Component
    {
        private bool _emissionEnabled = true;
        private int _maxParticles = 1000;
        private bool _collisionEnabled;
        private bool _triggerEnabled;

        public EmissionModule emission => new EmissionModule(this);

        public MainModule main => new MainModule(this);

        public CollisionModule collision => new CollisionModule(this);

        public TriggerModule trigger => new TriggerModule(this);

        // Each module is a struct that reads and writes through to its system.
        public struct EmissionModule
        {
            private readonly ParticleSystem _system;

            internal EmissionModule(ParticleSystem system) => _system = system;

            public bool enabled
            {
                get => _system._emissionEnabled;
                set => _system._emissionEnabled = value;
            }
        }

        public struct MainModule
        {
            private readonly ParticleSystem _system;

            internal MainModule(ParticleSystem system) => _system = system;

            public int maxParticles
            {
                get => _system._maxParticles;
                set => _system._maxParticles = value;
            }
        }

        public struct CollisionModule
        {
            private readonly ParticleSystem _system;

            internal CollisionModule(ParticleSystem system) => _system = system;

            public bool enabled
            {
                get => _system._collisionEnabled;
                set => _system._collisionEnabled = value;
            }
        }

        public struct TriggerModule
        {
            private readonly ParticleSystem _system;

            internal TriggerModule(ParticleSystem system) => _system = system;

            public bool enabled
            {
                get => _system._triggerEnabled;
                set => _system._triggerEnabled = value;
            }
        }
    }
}
