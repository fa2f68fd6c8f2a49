using UnityEngine;
using UnityEngine.EventSystems;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Base class for party MonoBehaviours.
    /// Awake calls RegisterEvents; OnDestroy calls UnregisterEvents.
    /// </summary>
    public abstract class PartyBehaviour : MonoBehaviour
    {
        protected virtual void Awake()
        {
            RegisterEvents();
        }

        protected virtual void OnDestroy()
        {
            UnregisterEvents();
        }

        /// <summary>Subscribe to events here.</summary>
        protected abstract void RegisterEvents();

        /// <summary>Unsubscribe from every event RegisterEvents subscribed to.</summary>
        protected abstract void UnregisterEvents();
    }
}
