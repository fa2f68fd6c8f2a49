// Stand-in for UnityEngine.Rendering (core + SRP core): graphics device types, the render pipeline manager's camera
// event (raised for each enabled camera once a frame by the player loop; nothing is drawn), render pipeline assets, and
// volumes with their profiles and parameters.
// VolumeProfile.Add/TryGet really store and find the components.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Direct3D11 = 2,
        Null = 4,
        OpenGLES3 = 11,
        Metal = 16,
        OpenGLCore = 17,
        Direct3D12 = 18,
        Vulkan = 21,
    }

    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;

        // The player loop's render step, after LateUpdate: each enabled camera begins rendering.
        internal static void RenderCameras()
        {
            // Handlers get a default, empty context value rather than a live render context.
            foreach (Camera camera in Camera.allCameras) Engine.Guard(() => beginCameraRendering?.Invoke(default, camera));
        }
    }

    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public class Volume : MonoBehaviour
    {
        VolumeProfile m_Profile;

        public bool isGlobal { get; set; } = true;

        public float priority { get; set; }

        public VolumeProfile sharedProfile { get; set; }

        // The profile this volume uses: the shared one when set, else one of its own made on first use.
        public VolumeProfile profile
        {
            get
            {
                if (m_Profile == null)
                {
                    // Unity gives this volume its own copy of the shared profile. This stub
                    // returns the shared profile itself, so changes made through profile reach
                    // every volume that shares it.
                    m_Profile = sharedProfile != null ? sharedProfile : ScriptableObject.CreateInstance<VolumeProfile>();
                }
                return m_Profile;
            }
            set => m_Profile = value;
        }
    }

    public class VolumeProfile : ScriptableObject
    {
        public List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (VolumeComponent candidate in components)
            {
                if (candidate != null && candidate.GetType() == typeof(T))
                {
                    component = (T)candidate;
                    return true;
                }
            }
            component = null;
            return false;
        }

        public T Add<T>(bool overrides = false) where T : VolumeComponent
        {
            if (TryGet(out T _)) throw new InvalidOperationException("Component already exists in the volume");
            T component = (T)CreateInstance(typeof(T));
            component.name = typeof(T).Name;
            component.SetAllOverridesTo(overrides);
            components.Add(component);
            return component;
        }
    }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;

        internal void SetAllOverridesTo(bool state)
        {
            for (Type type = GetType(); type != null && type != typeof(VolumeComponent); type = type.BaseType)
            {
                foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (field.GetValue(this) is VolumeParameter parameter) parameter.overrideState = state;
                }
            }
        }
    }

    public abstract class VolumeParameter
    {
        public bool overrideState { get; set; }
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value = default, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value
        {
            get => m_Value;
            set => m_Value = value;
        }

        public void Override(T x)
        {
            overrideState = true;
            value = x;
        }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState)
        {
        }
    }

    public class MinFloatParameter : FloatParameter
    {
        public float min;

        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Max(value, min);
        }
    }

    public class ClampedFloatParameter : FloatParameter
    {
        public float min;
        public float max;

        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState)
        {
            this.min = min;
            this.max = max;
        }

        public override float value
        {
            get => m_Value;
            set => m_Value = Mathf.Clamp(value, min, max);
        }
    }
}
