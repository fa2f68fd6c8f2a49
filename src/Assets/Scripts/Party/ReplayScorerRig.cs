/*
 * Builds a hidden, non-colliding copy of the scoring player's character and weapons under the
 * replay camera, then poses it each frame. Prepare clears any earlier rig and starts Build, which
 * spans two frames. Build instantiates the body and applies the recorded appearance JSON, waits
 * one frame, then creates the weapons with their recorded skins and a first-person arms rig made
 * from the body. Ready turns true only once the arms have renderers; until then Present and Fire
 * do nothing. Present shows the rig and the held weapon with walk bounce and recoil that Fire
 * raises, and Clear tears everything down.
 */
using System.Collections;
using AdvancedPeopleSystem;
using Unity.FPS.Game;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    // Durable copy of the scorer's actual character and equipped weapon.
    public sealed class ReplayScorerRig : ReplayScorerPresentation
    {
        public Transform RigRoot;
        public ReplayVisualProfile Profile;

        /// <summary>
        /// -1 means no weapon is shown yet, so the first Present always activates one.
        /// </summary>
        int active = -1;
        GameObject body;
        PitchFireFirstPersonArms arms;
        WeaponController[] weapons;
        AudioSource shotAudio;
        float recoil;
        Transform weaponSocket;

        /// <summary>
        /// This becomes true only after Build finishes the arms step.
        /// </summary>
        public override bool Ready => arms != null && arms.ArmRendererCount > 0;

        public override void Prepare(ReplayAppearance appearance, NetworkPlayer source, Camera camera)
        {
            Clear();
            // If an input is missing, the rig is left cleared and Ready stays false.
            if (source == null || camera == null || RigRoot == null || string.IsNullOrEmpty(appearance.CharacterJson)) return;
            StartCoroutine(Build(appearance, source, camera));
        }

        IEnumerator Build(ReplayAppearance appearance, NetworkPlayer source, Camera camera)
        {
            var driver = source.GetComponent<PlayerAnimDriver>();
            var inventory = source.GetComponent<PlayerWeaponsManager>();
            if (driver == null || driver.ThirdPersonPrefab == null || inventory == null) yield break;
            // RigRoot moves under the replay camera at a zero local pose, so the rig follows the
            // camera.
            RigRoot.SetParent(camera.transform, false);
            RigRoot.localPosition = Vector3.zero;
            RigRoot.localRotation = Quaternion.identity;
            weaponSocket = new GameObject("Recorded FPS weapon socket").transform;
            weaponSocket.SetParent(RigRoot, false);
            // Keep the live weapon socket's pose relative to the player camera.
            var pov = source.GetComponent<PlayerCharacterController>()?.PlayerCamera;
            if (pov != null && inventory.WeaponParentSocket != null)
            {
                // The live socket's pose is taken in the live camera's space and copied as the
                // local pose under RigRoot, which sits at the replay camera. Scale copies the
                // world scale.
                weaponSocket.localPosition = pov.transform.InverseTransformPoint(inventory.WeaponParentSocket.position);
                weaponSocket.localRotation = Quaternion.Inverse(pov.transform.rotation) * inventory.WeaponParentSocket.rotation;
                weaponSocket.localScale = inventory.WeaponParentSocket.lossyScale;
            }

            body = Instantiate(driver.ThirdPersonPrefab, RigRoot);
            body.name = "Recorded scorer appearance (local visual)";
            // Colliders are turned off and bodies made kinematic, so the copy does not take part
            // in physics.
            foreach (var collider in body.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            foreach (var rigidbody in body.GetComponentsInChildren<Rigidbody>(true)) rigidbody.isKinematic = true;
            var customization = body.GetComponentInChildren<CharacterCustomization>(true);
            // If the appearance fails to apply, the whole rig is torn down.
            if (customization == null || !PartyCharacterStore.TryApplyJson(customization, appearance.CharacterJson)) { Clear(); yield break; }
            // Hide the body until the applied appearance has loaded.
            foreach (var renderer in body.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
            yield return null;

            // This runs one frame later, after the appearance has had a frame to settle.
            PartyCharacterAppearance.RefreshClothingHideMask(body);
            weapons = new WeaponController[inventory.StartingWeapons.Count];
            // The recorded skin list is split on '|' and indexed by each weapon's catalog index.
            // An index of -1 (no target or unknown id) leaves the weapon unskinned.
            var skins = WeaponSkinCatalog.NormalizeLoadout(appearance.WeaponSkins).Split('|');
            for (int i = 0; i < weapons.Length; i++)
            {
                weapons[i] = Instantiate(inventory.StartingWeapons[i], weaponSocket);
                // The controller is disabled and Owner is pointed at the rig, so the copy runs no
                // weapon logic of its own. Layers are reset to 0.
                weapons[i].enabled = false;
                weapons[i].Owner = gameObject;
                foreach (var collider in weapons[i].GetComponentsInChildren<Collider>(true)) collider.enabled = false;
                foreach (var transform in weapons[i].GetComponentsInChildren<Transform>(true)) transform.gameObject.layer = 0;
                var target = weapons[i].GetComponent<WeaponSkinTarget>();
                int skin = target != null ? WeaponSkinCatalog.WeaponIndex(target.WeaponId) : -1;
                if (skin >= 0) target.Apply(WeaponSkinCatalog.Instance?.Find(skins[skin])?.Material);
                weapons[i].gameObject.SetActive(false);
            }

            var rigGo = new GameObject("Recorded scorer first-person arms");
            rigGo.transform.SetParent(RigRoot, false);
            arms = rigGo.AddComponent<PitchFireFirstPersonArms>();
            var live = source.GetComponent<PitchFireFirstPersonArms>();
            // Arm offsets are copied from the live player when it has arms; otherwise the
            // component's own values stay.
            if (live != null) { arms.ArmsLocalPosition = live.ArmsLocalPosition; arms.ArmsLocalEuler = live.ArmsLocalEuler; arms.ArmsLocalScale = live.ArmsLocalScale; arms.HandSize = live.HandSize; }
            arms.BuildReplayRig(body, body.GetComponentInChildren<Animator>(true), driver.BodyScale, RigRoot, weapons.Length > 0 ? weapons[0] : null);
            // The body only serves as the source for the arms rig and is then hidden. RigRoot
            // stays off until Present shows it.
            body.SetActive(false);
            shotAudio = rigGo.AddComponent<AudioSource>();
            shotAudio.playOnAwake = false;
            shotAudio.spatialBlend = 0f;
            RigRoot.gameObject.SetActive(false);
        }

        public override void Present(bool visible, int weapon, float speed, bool grounded, float time)
        {
            if (!Ready) return;
            RigRoot.gameObject.SetActive(visible);
            // An out-of-range weapon leaves the rig visible but unposed.
            if (!visible || weapon < 0 || weapon >= weapons.Length) return;
            if (active != weapon)
            {
                for (int i = 0; i < weapons.Length; i++) weapons[i].gameObject.SetActive(i == weapon);
                active = weapon;
            }
            var held = weapons[weapon];
            var pose = WeaponHoldPose.GetOrNull(held);
            if (pose == null) return;
            // Recoil decays in a way that does not depend on frame rate. At 60 fps the factor 1 -
            // exp(-15/60) removes about 22% per frame.
            recoil = Mathf.Lerp(recoil, 0f, 1f - Mathf.Exp(-15f * Time.unscaledDeltaTime));
            // Bounce amplitude is speed × 0.001, capped at 0.012, so speed 6 gives 0.006. The
            // vertical motion runs at twice the sideways frequency.
            var bounce = grounded ? new Vector3(Mathf.Sin(time * 9f), Mathf.Cos(time * 18f), 0f) * Mathf.Min(speed * 0.001f, 0.012f) : Vector3.zero;
            held.transform.localPosition = pose.FpsLocalPosition + bounce + Vector3.back * recoil;
            // Recoil pushes the weapon back and turns it -35 degrees about x per unit. At the 0.09
            // cap that is about 3.2 degrees.
            held.transform.localRotation = Quaternion.Euler(pose.FpsLocalEuler + Vector3.left * recoil * 35f);
            held.transform.localScale = pose.FpsLocalScale;
            arms.PoseReplayRig(held);
        }

        public override void Fire(int weapon)
        {
            if (!Ready || weapon < 0 || weapon >= weapons.Length) return;
            var held = weapons[weapon];
            // Each shot adds RecoilForce × 0.04, capped at 0.09. A RecoilForce of 1 adds 0.04.
            recoil = Mathf.Min(0.09f, recoil + held.RecoilForce * 0.04f);
            if (held.MuzzleFlashPrefab != null && held.WeaponMuzzle != null)
                CombatFxPool.Release(CombatFxPool.Spawn(held.MuzzleFlashPrefab, held.WeaponMuzzle.position, held.WeaponMuzzle.rotation, held.WeaponMuzzle), 0.12f);
        }

        public override void Clear()
        {
            // Coroutines stop first, so a half-finished Build cannot continue on objects destroyed
            // below.
            StopAllCoroutines();
            if (arms != null)
            {
                // The anchor is destroyed explicitly as well as the arms object.
                if (arms.ArmsAnchor != null) Destroy(arms.ArmsAnchor.gameObject);
                Destroy(arms.gameObject);
            }
            arms = null;
            if (body != null) Destroy(body);
            body = null;
            if (weapons != null)
                foreach (var weapon in weapons)
                    if (weapon != null) { weapon.gameObject.SetActive(false); Destroy(weapon.gameObject); }
            weapons = null;
            if (weaponSocket != null) Destroy(weaponSocket.gameObject);
            weaponSocket = null;
            // RigRoot is left active, undoing Build's deactivation. Ready is now false, so Present
            // will not touch it.
            if (RigRoot != null) RigRoot.gameObject.SetActive(true);
            active = -1;
            recoil = 0f;
        }

        void OnDestroy() { Clear(); }
    }
}
