// Stand-in for the UnityEngine.Playables namespace: the game only imports it, so it holds one inert type.
namespace UnityEngine.Playables
{
    public class PlayableDirector : Behaviour
    {
    }
}
