/*
 * Frames a portrait camera on the local human player. It repeats the player lookup at most twice a
 * second, and while no player is found it turns the camera off and shows the placeholder. Each
 * frame it moves the player's mesh and skinned renderers onto layer 31, recording each object's
 * first layer so OnDisable can put it back.
 */
using System.Collections.Generic;
using Unity.FPS.Gameplay;
using UnityEngine;

namespace Unity.FPS.Party
{
    // A portrait camera aimed at the local player's model. The model's renderers
    // are moved onto layer 31 while shown and their layers are restored when
    // disabled; a placeholder is shown until a player is found.
    public sealed class NativeShiftCharacterView : MonoBehaviour
    {
        public Camera PortraitCamera;
        public GameObject Placeholder;

        NetworkPlayer player;
        float checkAt;
        readonly Dictionary<GameObject, int> layers = new Dictionary<GameObject, int>();

        void LateUpdate()
        {
            if (Time.unscaledTime >= checkAt)
            {
                // Between these half-second checks the cached player reference is reused.
                checkAt = Time.unscaledTime + 0.5f;
                player = NetworkPlayer.FindLocalHumanPlayer();
            }

            if (!player)
            {
                PortraitCamera.enabled = false;
                if (Placeholder) Placeholder.SetActive(true);
                return;
            }
            if (Placeholder) Placeholder.SetActive(false);

            var skinned = player.GetComponentsInChildren<SkinnedMeshRenderer>();
            // Framing uses skinned meshes only; with none, the camera is left as it was.
            if (skinned.Length == 0) return;
            var bounds = skinned[0].bounds;
            foreach (var renderer in skinned) bounds.Encapsulate(renderer.bounds);
            foreach (var renderer in player.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer is MeshRenderer || renderer is SkinnedMeshRenderer)
                {
                    // Only the first layer seen is stored, so later frames never record 31 as the
                    // original.
                    if (!layers.ContainsKey(renderer.gameObject))
                        layers.Add(renderer.gameObject, renderer.gameObject.layer);
                    renderer.gameObject.layer = 31;
                }
            }
            // Height has a floor of 1.8, so a 1.2-tall model is still framed from 3.6 units in
            // front along the player's forward.
            float height = Mathf.Max(bounds.size.y, 1.8f);
            PortraitCamera.transform.position = bounds.center + player.transform.forward * (height * 2f) + Vector3.up * 0.05f;
            PortraitCamera.transform.LookAt(bounds.center);
            PortraitCamera.enabled = true;
        }

        void OnDisable()
        {
            if (PortraitCamera) PortraitCamera.enabled = false;
            // Destroyed objects are skipped by the null check.
            foreach (var pair in layers)
                if (pair.Key) pair.Key.layer = pair.Value;
            layers.Clear();
        }
    }
}
