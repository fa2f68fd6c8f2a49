/*
 * Keeps the dynamic-shadow preference applied to every game camera while restoring each camera's
 * own shadow setting when the class shuts down. Initialize runs before the first scene loads,
 * hooks settings changes, scene loads, per-camera rendering and quitting, and then applies the
 * current preference. Every path funnels into Apply, which records a camera's original flag the
 * first time it sees it. Shutdown unhooks everything and writes those originals back.
 */
using System.Collections.Generic;
using Unity.FPS.Game;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace Unity.FPS.Party
{
    /// <summary>
    /// Applies the saved dynamic-shadow preference at the camera boundary and
    /// restores each camera's original shadow setting on shutdown.
    /// </summary>
    public static class PitchFireShadowSettings
    {
        /// <summary>
        /// Pairs a camera's additional-data component with its renderShadows value as first seen,
        /// so the preference can be undone later.
        /// </summary>
        struct Entry
        {
            public UniversalAdditionalCameraData Data;
            public bool Original;
        }

        /// <summary>
        /// Destroyed cameras stay here as keys that compare false under Unity's null check until
        /// SceneLoaded prunes them.
        /// </summary>
        static readonly Dictionary<Camera, Entry> cameras = new Dictionary<Camera, Entry>();
        static bool shadows = true;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Initialize()
        {
            // Runs Shutdown first so that initializing again neither subscribes twice nor loses
            // the cameras' original flags.
            Shutdown();
            GameSettingsStore.SettingsChanged += Refresh;
            SceneManager.sceneLoaded += SceneLoaded;
            RenderPipelineManager.beginCameraRendering += BeforeCamera;
            Application.quitting += Shutdown;
            GameSettingsStore.EnsureLoaded();
            Refresh();
        }

        static void SceneLoaded(Scene scene, LoadSceneMode mode)
        {
            var stale = new List<Camera>();
            foreach (var pair in cameras)
                if (!pair.Key) stale.Add(pair.Key);
            foreach (var camera in stale) cameras.Remove(camera);
            Refresh();
        }

        static void Refresh()
        {
            shadows = GameSettingsStore.ShadowsEnabled;
            // Inactive cameras are included so they are already set when they are enabled.
            foreach (var camera in Object.FindObjectsByType<Camera>(FindObjectsInactive.Include, FindObjectsSortMode.None))
                Apply(camera);
        }

        /// <summary>
        /// Runs for every camera on every frame, which covers cameras created after the last
        /// Refresh.
        /// </summary>
        static void BeforeCamera(ScriptableRenderContext context, Camera camera) => Apply(camera);

        static void Apply(Camera camera)
        {
            if (!camera || camera.cameraType != CameraType.Game) return;
            // The original flag is captured again when the camera is new or its cached component
            // has been destroyed.
            if (!cameras.TryGetValue(camera, out var entry) || !entry.Data)
            {
                var data = camera.GetUniversalAdditionalCameraData();
                entry = new Entry { Data = data, Original = data.renderShadows };
                cameras[camera] = entry;
            }
            // The preference can only turn shadows off: a camera whose original flag was false
            // stays false even when shadows is true.
            entry.Data.renderShadows = shadows && entry.Original;
        }

        static void Shutdown()
        {
            GameSettingsStore.SettingsChanged -= Refresh;
            SceneManager.sceneLoaded -= SceneLoaded;
            RenderPipelineManager.beginCameraRendering -= BeforeCamera;
            Application.quitting -= Shutdown;
            // Restores the original flag of each camera whose component still exists.
            foreach (var entry in cameras.Values)
                if (entry.Data) entry.Data.renderShadows = entry.Original;
            cameras.Clear();
        }
    }
}
