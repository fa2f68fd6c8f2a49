/*
 * Keeps this GameObject alive across scene loads, starting from Awake.
 */
using UnityEngine;

namespace Unity.FPS.Party
{
    public class PartyDontDestroy : MonoBehaviour
    {
        private void Awake()
        {
            DontDestroyOnLoad(this.gameObject);
        }
    }
}
