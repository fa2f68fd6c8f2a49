/*
 * Two broadcasts carry a spectator request and the host's verdict, and a follow camera moves a
 * view smoothly toward a point offset from its target each frame and aims it at the target.
 */
using FishNet.Broadcast;
using UnityEngine;

namespace Unity.FPS.Party.Backend
{
    /// <summary>Client→host spectator request with the backend grant code.</summary>
    public struct SpectatorRequest : IBroadcast
    {
        public string Code { get; init; }
        public string Session { get; init; }
    }

    /// <summary>Host→client spectator verdict (default = denied).</summary>
    public struct SpectatorDecision : IBroadcast
    {
        public bool Allowed { get; init; }
        public string Session { get; init; }
    }

    /// <summary>Spectator follow camera: stays behind and above its target, looking at it.</summary>
    public class MatchSpectatorCamera : MonoBehaviour
    {
        /// <summary>
        /// Added in world space, not rotated with the target, so the view stays 4 up and 7 back
        /// along world Z whichever way the target faces.
        /// </summary>
        public Vector3 Offset = new Vector3(0f, 4f, -7f);
        Camera m_Camera;
        Transform m_Pivot, m_Target;

        public void SetView(Camera camera, Transform pivot)
        {
            m_Camera = camera; m_Pivot = pivot;
        }

        public void Follow(Transform target) => m_Target = target;

        void LateUpdate()
        {
            if (m_Target == null || m_Camera == null) return;
            // Moves the pivot when one is set, otherwise the camera itself.
            Transform view = m_Pivot != null ? m_Pivot : m_Camera.transform;
            // Frame-rate independent smoothing: at 60 fps the step is about 1 - e^(-0.1), roughly
            // 0.095 of the remaining distance per frame. Unscaled time keeps it moving while the
            // game is paused.
            view.position = Vector3.Lerp(view.position, m_Target.position + Offset, 1f - Mathf.Exp(-6f * Time.unscaledDeltaTime));
            view.LookAt(m_Target.position);
        }
    }
}
