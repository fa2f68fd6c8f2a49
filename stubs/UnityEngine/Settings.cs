// Stand-in for Unity's QualitySettings and SystemInfo: four quality levels, each with its own URP pipeline asset as a URP
// project ships them, and a machine that is headless in batch mode.
using System;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    public enum AnisotropicFiltering
    {
        Disable = 0,
        Enable = 1,
        ForceEnable = 2,
    }

    public static class QualitySettings
    {
        static int s_Level = 2;

        public static string[] names => new[] { "Low", "Medium", "High", "Ultra" };

        public static int GetQualityLevel() => s_Level;

        public static void SetQualityLevel(int index) => s_Level = Math.Max(0, Math.Min(index, names.Length - 1));

        public static int vSyncCount { get; set; } = 1;

        public static int globalTextureMipmapLimit { get; set; }

        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;

        public static RenderPipelineAsset renderPipeline { get; set; }

        // One URP asset per level, named after it (project assets: made once, never changed by the stand-in).
        static readonly RenderPipelineAsset[] s_PipelineAssets = names.Select(level =>
        {
            var asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            asset.name = "URP-" + level;
            return (RenderPipelineAsset)asset;
        }).ToArray();

        public static RenderPipelineAsset GetRenderPipelineAssetAt(int index) => s_PipelineAssets[index];
    }

    public static class SystemInfo
    {
        // Headless (Null) under -batchmode or -nographics, as Unity's player reports; otherwise a Vulkan device.
        static bool Headless => Array.IndexOf(Engine.CommandLineArgs, "-batchmode") >= 0 || Array.IndexOf(Engine.CommandLineArgs, "-nographics") >= 0;

        public static string graphicsDeviceName => Headless ? "Null Device" : "Stand-in Vulkan Device";
        public static GraphicsDeviceType graphicsDeviceType => Headless ? GraphicsDeviceType.Null : GraphicsDeviceType.Vulkan;
        public static string operatingSystem => Environment.OSVersion.ToString();
        public static string processorType => Environment.GetEnvironmentVariable("PROCESSOR_IDENTIFIER") ?? System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture.ToString();
        public static int processorCount => Environment.ProcessorCount;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));
        public static int graphicsMemorySize => 0;
    }
}
