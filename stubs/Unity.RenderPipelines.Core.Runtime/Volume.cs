// Stand-in for Unity's render pipeline packages (Unity.RenderPipelines.Core.Runtime and the
// URP asset and effects): a volume holds a profile of effects that can be switched off, and the
// pipeline asset holds its render scale and MSAA sample count. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class Volume : MonoBehaviour
    {
        public VolumeProfile profile;

        private void OnEnable()
        {
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;

        public int msaaSampleCount { get; set; } = 4;
    }

    public sealed class Bloom : VolumeComponent
    {
    }

    public sealed class Vignette : VolumeComponent
    {
    }

    public sealed class Tonemapping : VolumeComponent
    {
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
    }
}
