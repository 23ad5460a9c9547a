using System;
using System.Collections;
using System.Collections.Generic;
using BepInEx.Logging;
using UnityEngine;

namespace REPOOptimizer
{
    /// <summary>
    /// The render mode given to the detected player flashlight.
    /// </summary>
    internal enum FlashlightRenderModeOption
    {
        Auto,
        ForcePixel
    }

    /// <summary>
    /// Scene-object optimization: lights, particle systems and cameras, found by a periodic scan.
    /// </summary>
    internal sealed class SceneObjectOptimizer : MonoBehaviour
    {
        private ManualLogSource _log;
        private OptimizerConfig _config;
        private Coroutine _scanCoroutine;

        /// <summary>
        /// Set to make the scan loop run its next pass on the next frame instead of after the
        /// interval.
        /// </summary>
        private bool _scanRequested;

        /// <summary>
        /// Keyed by instance ID. Each record keeps the object reference so its originals can be
        /// written back on restore.
        /// </summary>
        private readonly Dictionary<int, LightRecord> _lights = new Dictionary<int, LightRecord>();
        private readonly Dictionary<int, ParticleRecord> _particles = new Dictionary<int, ParticleRecord>();
        private readonly Dictionary<int, CameraRecord> _cameras = new Dictionary<int, CameraRecord>();

        /// <summary>
        /// Originals captured the first time a light is seen.
        /// </summary>
        private sealed class LightRecord
        {
            public Light Light;
            public LightShadows Shadows;
            public LightRenderMode RenderMode;
        }

        private sealed class ParticleRecord
        {
            public ParticleSystem System;
            public int MaxParticles;
            public bool Collision;
            public bool Trigger;
        }

        private sealed class CameraRecord
        {
            public Camera Camera;
            public bool AllowHdr;
        }

        /// <summary>True from StartScanning until StopScanning.</summary>
        public bool IsRunning => _scanCoroutine != null;
        /// <summary>Goes up by one after each completed pass.</summary>
        public int ScanGeneration { get; private set; }
        /// <summary>Distinct lights recorded since the last RestoreAll.</summary>
        public int TotalLightsProcessed => _lights.Count;
        /// <summary>Recorded lights whose values now differ from their originals.</summary>
        public int TotalLightsChanged { get; private set; }
        /// <summary>Distinct particle systems recorded since the last RestoreAll.</summary>
        public int TotalParticlesProcessed => _particles.Count;
        /// <summary>Recorded particle systems whose values now differ from their originals.</summary>
        public int TotalParticlesChanged { get; private set; }
        /// <summary>Cameras whose HDR the last pass switched off.</summary>
        public int LastNewCameras { get; private set; }

        public void Initialize(ManualLogSource log, OptimizerConfig config)
        {
            _log = log ?? throw new ArgumentNullException(nameof(log));
            _config = config ?? throw new ArgumentNullException(nameof(config));
        }

        public void StartScanning(bool immediate)
        {
            // At most one scan loop runs at a time.
            if (_scanCoroutine != null)
            {
                return;
            }

            _scanRequested = immediate;
            _scanCoroutine = StartCoroutine(ScanLoop());
        }

        /// <summary>
        /// Stops the loop only; the scene keeps its current values until RestoreAll.
        /// </summary>
        public void StopScanning()
        {
            if (_scanCoroutine != null)
            {
                StopCoroutine(_scanCoroutine);
                _scanCoroutine = null;
            }
        }

        /// <summary>
        /// Drops the records of destroyed objects and makes the next pass run on the next frame,
        /// starting the loop if it is stopped.
        /// </summary>
        public void OnSceneLoaded()
        {
            RemoveDestroyed(_lights, record => record.Light);
            RemoveDestroyed(_particles, record => record.System);
            RemoveDestroyed(_cameras, record => record.Camera);
            _scanRequested = true;
            StartScanning(true);
        }

        public void RestoreAll()
        {
            // Objects destroyed since they were recorded compare equal to null and are skipped.
            foreach (LightRecord record in _lights.Values)
            {
                if (record.Light != null)
                {
                    record.Light.shadows = record.Shadows;
                    record.Light.renderMode = record.RenderMode;
                }
            }

            foreach (ParticleRecord record in _particles.Values)
            {
                if (record.System != null)
                {
                    SetParticles(record.System, record.MaxParticles, record.Collision, record.Trigger);
                }
            }

            foreach (CameraRecord record in _cameras.Values)
            {
                if (record.Camera != null)
                {
                    record.Camera.allowHDR = record.AllowHdr;
                }
            }

            _lights.Clear();
            _particles.Clear();
            _cameras.Clear();
            TotalLightsChanged = 0;
            TotalParticlesChanged = 0;
            LastNewCameras = 0;
        }

        private IEnumerator ScanLoop()
        {
            while (true)
            {
                // The interval is read on every pass, so a changed setting takes effect after the
                // current wait. The first pass always comes at least one frame after StartScanning.
                float deadline = Time.realtimeSinceStartup + _config.ScanIntervalSeconds.Value;
                do
                {
                    yield return null;
                }
                while (!_scanRequested && Time.realtimeSinceStartup < deadline);

                _scanRequested = false;
                try
                {
                    ScanPass();
                }
                catch (Exception ex)
                {
                    _log.LogWarning("[Scene] Scan failed: " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sets every live object from its originals and the current config, so a live config
        /// change also reaches objects seen by earlier passes.
        /// </summary>
        private void ScanPass()
        {
            bool optimizeLights = _config.EnableLightOptimization.Value;
            bool optimizeParticles = _config.EnableParticleOptimization.Value;
            HashSet<string> flashlightHints = GraphicsOptimizer.ParseNameSet(_config.FlashlightNameHints.Value);

            foreach (Light light in FindObjectsByType<Light>(FindObjectsSortMode.None))
            {
                if (!_lights.TryGetValue(light.GetInstanceID(), out LightRecord record))
                {
                    record = new LightRecord { Light = light, Shadows = light.shadows, RenderMode = light.renderMode };
                    _lights.Add(light.GetInstanceID(), record);
                }

                light.shadows = optimizeLights && _config.DisableLightShadows.Value ? LightShadows.None : record.Shadows;
                if (_config.PreservePlayerFlashlight.Value && IsFlashlight(light, flashlightHints))
                {
                    light.renderMode = _config.FlashlightRenderMode.Value == FlashlightRenderModeOption.ForcePixel ? LightRenderMode.ForcePixel : LightRenderMode.Auto;
                }
                else
                {
                    light.renderMode = optimizeLights && _config.ForceVertexLighting.Value ? LightRenderMode.ForceVertex : record.RenderMode;
                }
            }

            foreach (ParticleSystem system in FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None))
            {
                if (!_particles.TryGetValue(system.GetInstanceID(), out ParticleRecord record))
                {
                    record = new ParticleRecord { System = system, MaxParticles = system.main.maxParticles, Collision = system.collision.enabled, Trigger = system.trigger.enabled };
                    _particles.Add(system.GetInstanceID(), record);
                }

                // A cap above the original never raises it.
                SetParticles(system,
                    optimizeParticles ? Math.Min(record.MaxParticles, _config.MaxParticles.Value) : record.MaxParticles,
                    record.Collision && !(optimizeParticles && _config.DisableParticleCollisions.Value),
                    record.Trigger && !(optimizeParticles && _config.DisableParticleTriggers.Value));
            }

            LastNewCameras = 0;
            foreach (Camera camera in FindObjectsByType<Camera>(FindObjectsSortMode.None))
            {
                if (!_cameras.TryGetValue(camera.GetInstanceID(), out CameraRecord record))
                {
                    record = new CameraRecord { Camera = camera, AllowHdr = camera.allowHDR };
                    _cameras.Add(camera.GetInstanceID(), record);
                }

                bool allowHdr = !_config.DisableCameraHdr.Value && record.AllowHdr;
                if (camera.allowHDR && !allowHdr)
                {
                    LastNewCameras++;
                }

                camera.allowHDR = allowHdr;
            }

            TotalLightsChanged = 0;
            foreach (LightRecord record in _lights.Values)
            {
                if (record.Light != null && (record.Light.shadows != record.Shadows || record.Light.renderMode != record.RenderMode))
                {
                    TotalLightsChanged++;
                }
            }

            TotalParticlesChanged = 0;
            foreach (ParticleRecord record in _particles.Values)
            {
                if (record.System != null && (record.System.main.maxParticles != record.MaxParticles || record.System.collision.enabled != record.Collision || record.System.trigger.enabled != record.Trigger))
                {
                    TotalParticlesChanged++;
                }
            }

            ScanGeneration++;
            if (_config.VerboseLogging.Value)
            {
                _log.LogInfo("[Scene] Scan #" + ScanGeneration + ": lights=" + TotalLightsChanged + "/" + TotalLightsProcessed
                    + ", particles=" + TotalParticlesChanged + "/" + TotalParticlesProcessed + ", cameras HDR off=" + LastNewCameras + ".");
            }
        }

        /// <summary>
        /// A light is the player flashlight when its GameObject name contains one of the hints,
        /// case ignored.
        /// </summary>
        private static bool IsFlashlight(Light light, HashSet<string> hints)
        {
            string name = light.gameObject.name;
            foreach (string hint in hints)
            {
                if (name.IndexOf(hint, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        private static void SetParticles(ParticleSystem system, int maxParticles, bool collision, bool trigger)
        {
            // The modules are structs that write through to their system.
            ParticleSystem.MainModule main = system.main;
            main.maxParticles = maxParticles;
            ParticleSystem.CollisionModule collisionModule = system.collision;
            collisionModule.enabled = collision;
            ParticleSystem.TriggerModule triggerModule = system.trigger;
            triggerModule.enabled = trigger;
        }

        private static void RemoveDestroyed<T>(Dictionary<int, T> records, Func<T, UnityEngine.Object> target)
        {
            List<int> destroyed = new List<int>();
            foreach (KeyValuePair<int, T> kvp in records)
            {
                if (target(kvp.Value) == null)
                {
                    destroyed.Add(kvp.Key);
                }
            }

            for (int i = 0; i < destroyed.Count; i++)
            {
                records.Remove(destroyed[i]);
            }
        }
    }
}
