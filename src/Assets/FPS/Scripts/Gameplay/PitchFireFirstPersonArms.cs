/*
 * Builds a first-person arms rig by copying the character body's renderers under a new anchor
 * object. OnAppearanceChanged reads the body from PlayerAnimDriver, destroys the previous anchor
 * and then calls BuildReplayRig with this object as root and no weapon. BuildReplayRig copies the
 * renderers and, when it is given a weapon, calls PoseReplayRig to offset the anchor by that
 * weapon's local pose.
 */
using Unity.FPS.Game;
using UnityEngine;

namespace Unity.FPS.Gameplay
{
    /// <summary>
    /// First-person arms built from the character body: one renderer per body renderer, wearing the
    /// body's materials, under an anchor posed in front of the view. Rebuilt when the outfit changes.
    /// </summary>
    public class PitchFireFirstPersonArms : MonoBehaviour
    {
        public Vector3 ArmsLocalPosition = new Vector3(0f, -0.35f, 0.2f);
        public Vector3 ArmsLocalEuler;
        public Vector3 ArmsLocalScale = Vector3.one;
        public float HandSize = 1f;

        public Transform ArmsAnchor { get; private set; }
        public int ArmRendererCount { get; private set; }

        public void OnAppearanceChanged()
        {
            PlayerAnimDriver driver = GetComponent<PlayerAnimDriver>();
            if (driver == null || driver.BodyInstance == null)
                return;
            if (ArmsAnchor != null)
                Destroy(ArmsAnchor.gameObject);
            // The old anchor is destroyed before this call because BuildReplayRig always makes a
            // new anchor and never removes an existing one.
            BuildReplayRig(driver.BodyInstance, driver.BodyAnimator, driver.BodyScale, transform, null);
        }

        public void BuildReplayRig(GameObject body, Animator animator, float scale, Transform root, WeaponController weapon)
        {
            ArmsAnchor = new GameObject("FirstPersonArms").transform;
            ArmsAnchor.SetParent(root, false);
            ArmsAnchor.localPosition = ArmsLocalPosition;
            ArmsAnchor.localRotation = Quaternion.Euler(ArmsLocalEuler);
            // The three scales multiply together; for example, ArmsLocalScale one, scale 1.5 and
            // HandSize 1 give (1.5, 1.5, 1.5).
            ArmsAnchor.localScale = ArmsLocalScale * scale * HandSize;
            ArmRendererCount = 0;
            foreach (Renderer source in body.GetComponentsInChildren<Renderer>(true))
            {
                GameObject part = new GameObject(source.name);
                part.transform.SetParent(ArmsAnchor, false);
                SkinnedMeshRenderer arm = part.AddComponent<SkinnedMeshRenderer>();
                arm.sharedMaterials = source.sharedMaterials;
                MeshFilter filter = source.GetComponent<MeshFilter>();
                // A skinned source gives its own mesh, a plain renderer gives its MeshFilter's
                // mesh, and any other renderer leaves the copy with no mesh.
                arm.sharedMesh = source is SkinnedMeshRenderer skinned ? skinned.sharedMesh : filter != null ? filter.sharedMesh : null;
                ArmRendererCount++;
            }
            if (weapon != null)
                PoseReplayRig(weapon);
        }

        public void PoseReplayRig(WeaponController held)
        {
            if (ArmsAnchor == null || held == null)
                return;
            // Adds the weapon's local offset to the rest position; a weapon at (0.2, 0, 0.3) puts
            // the anchor at (0.2, -0.35, 0.5).
            ArmsAnchor.localPosition = ArmsLocalPosition + held.transform.localPosition;
            ArmsAnchor.localRotation = held.transform.localRotation * Quaternion.Euler(ArmsLocalEuler);
        }
    }
}
