// Stand-in for Unity's Post Processing Stack v2, UnityEngine.Rendering.PostProcessing (no renderer): the volume only holds its weight and profile.
namespace UnityEngine.Rendering.PostProcessing {
    public class PostProcessVolume : MonoBehaviour {
        public float weight = 1f;
        /// <summary>
        /// A plain field in this stub, where Unity's profile property makes an instance copy of
        /// sharedProfile on first read.
        /// </summary>
        public PostProcessProfile profile;
    }

    public class PostProcessProfile : ScriptableObject {
    }
}
