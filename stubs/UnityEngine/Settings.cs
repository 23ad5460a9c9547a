// Stand-in for the Unity engine's global settings and services: QualitySettings, the render
// pipeline asset, Time, Mathf, Application, Resources and the garbage collector mode. The
// settings are stored and read back; they start at a high quality level.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum ShadowQuality
    {
        Disable,
        HardOnly,
        All
    }

    public enum AnisotropicFiltering
    {
        Disable,
        Enable,
        ForceEnable
    }

    public enum FindObjectsInactive
    {
        Exclude,
        Include
    }

    public enum FindObjectsSortMode
    {
        None,
        InstanceID
    }

    public enum LogType
    {
        Error,
        Assert,
        Warning,
        Log,
        Exception
    }

    public enum StackTraceLogType
    {
        None,
        ScriptOnly,
        Full
    }

    public static class QualitySettings
    {
        static QualitySettings() => Reset();

        internal static void Reset()
        {
            globalTextureMipmapLimit = 0;
            antiAliasing = 4;
            anisotropicFiltering = AnisotropicFiltering.ForceEnable;
            softParticles = true;
            softVegetation = true;
            realtimeReflectionProbes = true;
            particleRaycastBudget = 4096;
            streamingMipmapsActive = true;
            lodBias = 2f;
            maximumLODLevel = 0;
            enableLODCrossFade = true;
            pixelLightCount = 4;
            shadows = ShadowQuality.All;
            shadowDistance = 150f;
            shadowCascades = 4;
            renderPipeline = null;
        }

        public static int globalTextureMipmapLimit { get; set; }

        public static int antiAliasing { get; set; }

        public static AnisotropicFiltering anisotropicFiltering { get; set; }

        public static bool softParticles { get; set; }

        public static bool softVegetation { get; set; }

        public static bool realtimeReflectionProbes { get; set; }

        public static int particleRaycastBudget { get; set; }

        public static bool streamingMipmapsActive { get; set; }

        public static float lodBias { get; set; }

        public static int maximumLODLevel { get; set; }

        public static bool enableLODCrossFade { get; set; }

        public static int pixelLightCount { get; set; }

        public static ShadowQuality shadows { get; set; }

        public static float shadowDistance { get; set; }

        public static int shadowCascades { get; set; }

        public static RenderPipelineAsset renderPipeline { get; set; }
    }

    public static class Time
    {
        internal const float DefaultMaximumDeltaTime = 1f / 3f;

        public static float deltaTime { get; internal set; }

        public static float realtimeSinceStartup { get; internal set; }

        /// <summary>The frame loop never lets deltaTime exceed it.</summary>
        public static float maximumDeltaTime { get; set; } = DefaultMaximumDeltaTime;
    }

    public static class Mathf
    {
        public static float Max(float a, float b) => a > b ? a : b;

        public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    }

    public static class Application
    {
        internal static readonly Dictionary<LogType, StackTraceLogType> StackTraceLogTypes = new Dictionary<LogType, StackTraceLogType>();

        /// <summary>
        /// The choice is only stored here; Unity applies it to the stack traces of its log
        /// messages.
        /// </summary>
        public static void SetStackTraceLogType(LogType logType, StackTraceLogType stackTraceType) => StackTraceLogTypes[logType] = stackTraceType;
    }

    public static class Resources
    {
        /// <summary>Every live object of the type, assets and scene objects alike.</summary>
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live.Where(type.IsInstanceOfType).ToArray();

        /// <summary>
        /// Destroys the assets (ScriptableObjects) that no scene component, no asset in use and not
        /// the quality level's pipeline refers to through a field, directly or in a collection.
        /// </summary>
        public static void UnloadUnusedAssets()
        {
            // Unlike Unity's UnloadUnusedAssets, which returns an AsyncOperation and unloads in
            // the background, this stub returns nothing and destroys the assets before it returns.
            HashSet<Object> used = new HashSet<Object>();
            Queue<Object> pending = new Queue<Object>(Object.Live.OfType<Component>());
            if (QualitySettings.renderPipeline != null)
            {
                used.Add(QualitySettings.renderPipeline);
                pending.Enqueue(QualitySettings.renderPipeline);
            }
            while (pending.Count > 0)
            {
                Object holder = pending.Dequeue();
                for (Type type = holder.GetType(); type != null; type = type.BaseType)
                {
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        object value = field.GetValue(holder);
                        IEnumerable items = value is IEnumerable collection && !(value is string) ? collection : new[] { value };
                        foreach (ScriptableObject asset in items.OfType<ScriptableObject>())
                        {
                            if (used.Add(asset))
                            {
                                pending.Enqueue(asset);
                            }
                        }
                    }
                }
            }
            foreach (ScriptableObject asset in Object.Live.OfType<ScriptableObject>().Where(asset => !used.Contains(asset)).ToArray())
            {
                Object.Destroy(asset);
            }
        }
    }
}

namespace UnityEngine.Rendering
{
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    public static class GraphicsSettings
    {
        /// <summary>
        /// Only the quality level's pipeline is read here; Unity falls back to the default pipeline
        /// in GraphicsSettings when that is null.
        /// </summary>
        public static RenderPipelineAsset currentRenderPipeline => QualitySettings.renderPipeline;
    }
}

namespace UnityEngine.Scripting
{
    public static class GarbageCollector
    {
        public enum Mode
        {
            Disabled,
            Enabled,
            Manual
        }

        /// <summary>
        /// The mode is only stored here; in Unity setting it switches the garbage collector on or
        /// off.
        /// </summary>
        public static Mode GCMode { get; set; } = Mode.Enabled;
    }
}

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}
