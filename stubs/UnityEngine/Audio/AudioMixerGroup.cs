// Stand-in for UnityEngine.Audio.AudioMixerGroup: an output group an AudioSource can be routed to (no mixing).
namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object
    {
    }
}
