// Stand-in for Unity's post-processing stack v2 (Unity.Postprocessing.Runtime): a volume holds a
// profile of effect settings that can be switched off. Nothing is rendered.
using System.Collections.Generic;

namespace UnityEngine.Rendering.PostProcessing
{
    public class PostProcessVolume : MonoBehaviour
    {
        public PostProcessProfile profile;

        private void OnEnable()
        {
        }
    }

    public class PostProcessProfile : ScriptableObject
    {
        public List<PostProcessEffectSettings> settings = new List<PostProcessEffectSettings>();
    }

    public class PostProcessEffectSettings : ScriptableObject
    {
        public bool active = true;
    }

    public sealed class Bloom : PostProcessEffectSettings
    {
    }

    public sealed class Vignette : PostProcessEffectSettings
    {
    }

    public sealed class ColorGrading : PostProcessEffectSettings
    {
    }
}
