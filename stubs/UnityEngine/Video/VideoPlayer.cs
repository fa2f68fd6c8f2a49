// Stand-in for the UnityEngine.Video namespace: the game only imports it, so it holds one inert type.
namespace UnityEngine.Video
{
    public sealed class VideoPlayer : Behaviour
    {
    }
}
