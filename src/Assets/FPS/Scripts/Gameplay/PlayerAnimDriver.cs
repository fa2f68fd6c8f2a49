/*
 * EnsureBody instantiates the body once under this object, scales it and takes its first Animator,
 * with root motion turned off. Each frame, Update puts on the lobby or match controller depending
 * on the NetworkPlayer's IsPartyLobbyMode. The visibility mode is stored even before a body exists
 * and is applied when EnsureBody creates it. Visibility works by setting forceRenderingOff on
 * every renderer in the body.
 */
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// Spawns the player's third-person body (the APS character) and animates it: the lobby
    /// controller in the party lobby, the match controller in the arena. Controls body visibility.
    /// </summary>
    public class PlayerAnimDriver : MonoBehaviour
    {
        public enum BodyVisMode { Hidden, OwnerOnly, Visible }

        [SerializeField] private GameObject _thirdPersonPrefab;
        [SerializeField] private float _bodyScale = 1f;
        [SerializeField] private RuntimeAnimatorController _lobbyAnimatorController;
        [SerializeField] private RuntimeAnimatorController _matchAnimatorController;

        private NetworkPlayer m_Player;
        /// <summary>
        /// A mode set before the body is spawned is remembered here and applied by EnsureBody.
        /// </summary>
        private BodyVisMode m_Visibility = BodyVisMode.Visible;

        public GameObject ThirdPersonPrefab => _thirdPersonPrefab;
        public float BodyScale => _bodyScale;
        public RuntimeAnimatorController LobbyAnimatorController => _lobbyAnimatorController;
        public GameObject BodyInstance { get; private set; }
        public Animator BodyAnimator { get; private set; }

        private void Awake()
        {
            m_Player = GetComponent<NetworkPlayer>();
        }

        private void Update()
        {
            if (BodyAnimator == null)
                return;
            // Without a NetworkPlayer the match controller is always chosen.
            RuntimeAnimatorController wanted = m_Player != null && m_Player.IsPartyLobbyMode
                ? _lobbyAnimatorController
                : _matchAnimatorController;
            // A null controller leaves the current one in place, and the comparison assigns only
            // when the controller actually changes.
            if (wanted != null && BodyAnimator.runtimeAnimatorController != wanted)
                BodyAnimator.runtimeAnimatorController = wanted;
        }

        public void EnsureBody()
        {
            if (BodyInstance != null || _thirdPersonPrefab == null)
                return;
            BodyInstance = Instantiate(_thirdPersonPrefab, transform);
            BodyInstance.name = "Body";
            BodyInstance.transform.localScale = Vector3.one * _bodyScale;
            BodyAnimator = BodyInstance.GetComponentInChildren<Animator>(true);
            if (BodyAnimator != null)
                BodyAnimator.applyRootMotion = false;
            // Calling Update here puts the right controller on the new body at once instead of on
            // the next frame.
            Update();
            SetBodyVisibility(m_Visibility);
        }

        public void SetBodyVisible(bool visible)
        {
            SetBodyVisibility(visible ? BodyVisMode.Visible : BodyVisMode.Hidden);
        }

        public void SetBodyVisibility(BodyVisMode mode)
        {
            m_Visibility = mode;
            if (BodyInstance == null)
                return;
            // OwnerOnly shows the body only on the machine that owns the player. With no
            // NetworkPlayer it stays hidden.
            bool shown = mode == BodyVisMode.Visible || (mode == BodyVisMode.OwnerOnly && m_Player != null && m_Player.IsOwner);
            foreach (Renderer body in BodyInstance.GetComponentsInChildren<Renderer>(true))
                body.forceRenderingOff = !shown;
        }

        public Transform GetHeadBone()
        {
            // Returns null when no Animator was found on the body.
            return BodyAnimator != null ? BodyAnimator.GetBoneTransform(HumanBodyBones.Head) : null;
        }
    }
}
