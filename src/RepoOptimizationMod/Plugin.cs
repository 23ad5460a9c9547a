/*
 * Lowers Unity rendering and memory cost from a BepInEx plugin. At startup and after every scene
 * load it forces cheaper global quality settings and shorter camera clip and cull distances. Each
 * scene load also frees unused assets, clears the object caches and restarts a timer. Ten seconds
 * after a load, Update collects every light, particle system and skinned mesh renderer once. After
 * that, each frame walks up to 50 lights and 50 particle systems from rolling indexes, removing
 * shadows from small point lights and switching particle emission on or off by distance from the
 * main camera.
 */
using System;
using BepInEx;
using UnityEngine;
using UnityEngine.SceneManagement;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;
using UnityEngine.Scripting;

namespace RepoOptimizationMod
{
    [BepInPlugin("com.ixnozo_321.repo.optimization", "RepoOptimizer by ixnozo_321", "1.0.2")] 
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Assigned in Awake; static so other code can reach the same logger.
        /// </summary>
        public static BepInEx.Logging.ManualLogSource Log; // Сделал публичным для отладки

        // --- ХРАНИЛИЩА ОБЪЕКТОВ ---
        private List<Light> _allLights = new List<Light>();
        private List<SkinnedMeshRenderer> _allSkins = new List<SkinnedMeshRenderer>();
        private List<ParticleSystem> _allParticles = new List<ParticleSystem>();
        /// <summary>
        /// Only emitters listed here are re-enabled, so emitters turned off by the game itself stay
        /// off; the set outlives scene loads and only destroyed entries are pruned.
        /// </summary>
        private HashSet<ParticleSystem> _stoppedParticles = new HashSet<ParticleSystem>(); // Частицы, выключенные нами
        
        // --- ИНДЕКСЫ ТЕКУЩИХ ОБЪЕКТОВ ДЛЯ ОБРАБОТКИ ПО ЧАСТЯМ ---
        private int _lightIndex = 0;
        /// <summary>
        /// Both indexes mark where the next frame resumes, and return to 0 after a full pass or on
        /// a scene load.
        /// </summary>
        private int _particleIndex = 0;
        
        // --- ТАЙМЕРЫ ---
        private float _cacheTimer = 0f;
        /// <summary>
        /// While false, the first Update past the ten-second wait rebuilds the three lists.
        /// </summary>
        private bool _isCached = false;

        void Awake()
        {
            // Must come first, because the calls below write to Log.
            Log = Logger;
            Log.LogInfo("!!! [RepoOptimizer] Safe & No Audio Loaded !!!");

            // 1. Убираем спам в консоли (это безопасно)
            Application.SetStackTraceLogType(LogType.Log, StackTraceLogType.None);
            // Removes stack traces from ordinary and warning log entries, which cuts per-message
            // logging cost.
            Application.SetStackTraceLogType(LogType.Warning, StackTraceLogType.None);
            
            GarbageCollector.GCMode = GarbageCollector.Mode.Enabled;
            
            // Applied here as well because the sceneLoaded handler only runs for loads that happen
            // after this subscription.
            ApplyGlobalSettings();
            SceneManager.sceneLoaded += OnSceneLoaded;
        }

        void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            // Reapplied because the new scene may bring a different Camera.main.
            ApplyGlobalSettings();
            
            // --- ЭКОНОМИЯ ОПЕРАТИВКИ ---
            Resources.UnloadUnusedAssets();
            // Runs after UnloadUnusedAssets so that managed memory released by the unload is
            // collected as well.
            System.GC.Collect();

            _allLights.Clear();
            _allSkins.Clear();
            _allParticles.Clear();
            // Destroyed Unity objects compare equal to null, so this drops emitters from the
            // unloaded scene and keeps emitters that still exist.
            _stoppedParticles.RemoveWhere(ps => ps == null);
            _lightIndex = 0;
            _particleIndex = 0;
            _cacheTimer = 0f;
            // Together these make Update wait another ten seconds and then scan the new scene.
            _isCached = false;
        }

        void ApplyGlobalSettings()
        {
            // --- ГРАФИКА (БЕЗОПАСНАЯ) ---
            QualitySettings.antiAliasing = 0;
            QualitySettings.anisotropicFiltering = AnisotropicFiltering.Disable;
            
            // Тени (СОХРАНЕНЫ, только жёсткие)
            QualitySettings.shadows = ShadowQuality.HardOnly;
            QualitySettings.shadowCascades = 1;
            QualitySettings.shadowDistance = 15f;
            QualitySettings.pixelLightCount = 2;
            
            // Убираем лишние эффекты
            QualitySettings.lodBias = 1f;
            QualitySettings.softParticles = false;
            QualitySettings.softVegetation = false;
            QualitySettings.realtimeReflectionProbes = false;
            QualitySettings.particleRaycastBudget = 0;
            QualitySettings.streamingMipmapsActive = false; // Целая текстура (из оригинала)

            // Ограничение максимального шага времени
            Time.maximumDeltaTime = 0.1f;
            
            // Дистанции (слои с 8 по 31)
            Camera cam = Camera.main;
            // No main camera may exist at startup; in that case only the quality settings above
            // take effect.
            if (cam != null)
            {
                cam.farClipPlane = 150f;
                float[] layerCullDistances = new float[32];
                // The array index is the layer number. Layers 0–7 stay at 0, so they use
                // farClipPlane (150); layers 8–31 are culled beyond 60.
                for (int i = 8; i < 32; i++) layerCullDistances[i] = 60f;
                cam.layerCullDistances = layerCullDistances;
                // Measures cull distance as a radius from the camera instead of depth along its
                // view axis.
                cam.layerCullSpherical = true;
            }
        }
        
        void Update()
        {
            // ---------------------------------------------------------
            // 1. ЛЕНИВЫЙ КЭШ (Собираем список через 10 сек после загрузки)
            // ---------------------------------------------------------
            _cacheTimer += Time.deltaTime;
            // Frame time adds up, so at 60 fps the wait lasts about 600 frames.
            if (_cacheTimer < 10f) return;

            if (!_isCached) // Кэшируем только при первом запуске
            {
                _isCached = true;
                // The default search skips inactive objects, and anything spawned later stays out
                // of the lists until the next scene load.
                _allLights.AddRange(FindObjectsByType<Light>(FindObjectsSortMode.None));
                _allParticles.AddRange(FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None));
                // Кэшируем Скины (оптимизируем анимацию)
                _allSkins.AddRange(FindObjectsByType<SkinnedMeshRenderer>(FindObjectsSortMode.None));
                foreach (var skin in _allSkins)
                {
                    // Lets Unity skip skinning updates while these meshes are off screen.
                    if (skin != null) skin.updateWhenOffscreen = false;
                }
                Log.LogInfo($"[Optimizer] Cached: {_allLights.Count} Lights, {_allParticles.Count} Particles, {_allSkins.Count} Skins.");
            }

            // Ищем игрока для проверки дистанции (ТОЛЬКО КАМЕРА)
            Camera cam = Camera.main; // Используем Camera.main, как в оригинальном фиксе
            // Without a camera both slices are skipped, and their indexes keep their positions for
            // a later frame.
            if (cam == null) return;
            Vector3 playerPos = cam.transform.position;

            // ---------------------------------------------------------
            // 2. ОБРАБОТКА СВЕТА ПО ЧАСТЯМ (Светоделитель)
            // ---------------------------------------------------------
            ProcessLightSlice(playerPos);

            // ---------------------------------------------------------
            // 3. ОБРАБОТКА ЧАСТИЦ ПО ЧАСТЯМ
            // ---------------------------------------------------------
            ProcessParticleSlice(playerPos);
        }
        
        /// <summary>
        /// Spreads the work over several frames. With 120 lights, frame 1 handles 0–49, frame 2
        /// handles 50–99, and frame 3 handles 100–119 and then resets to 0.
        /// </summary>
        private void ProcessLightSlice(Vector3 playerPos)
        {
            int processed = 0;
            if (_allLights.Count == 0) return;

            while (processed < 50 && _lightIndex < _allLights.Count)
            {
                // Получаем свет
                Light l = _allLights[_lightIndex];
                _lightIndex++;
                processed++;
                
                // Destroyed lights still count toward the 50-per-frame limit.
                if (l == null) continue;
                
                // Пропускаем слой UI
                if (l.gameObject.layer == 5) continue;

                // Отключаем тени у малых источников (ТОЛЬКО Point)
                if (l.type == LightType.Point && l.range < 15)
                {
                    // The check avoids writing the same value again; once removed, shadows stay
                    // off for the rest of the scene.
                    if (l.shadows != LightShadows.None) l.shadows = LightShadows.None;
                }
            }
            
            // Сбрасываем индекс, если обработали весь список
            if (_lightIndex >= _allLights.Count) _lightIndex = 0;
        }
        
        private void ProcessParticleSlice(Vector3 playerPos)
        {
            int processed = 0;
            if (_allParticles.Count == 0) return;

            while (processed < 50 && _particleIndex < _allParticles.Count)
            {
                // Получаем частицу
                ParticleSystem ps = _allParticles[_particleIndex];
                _particleIndex++;
                processed++;

                if (ps == null) continue;

                // Compared with 1600 so no square root is needed; for example, 50 m gives 2500, so
                // emission stops.
                float sqrDistance = (ps.transform.position - playerPos).sqrMagnitude;
                
                // --- ЛОГИКА ЧАСТИЦ (ИЗ ОРИГИНАЛА) ---
                
                // Выключаем дальние частицы (дальше 40 м)
                if (sqrDistance > 40f * 40f)
                {
                    // The emission module is a struct, but setting enabled on it still changes the
                    // particle system it came from.
                    var emission = ps.emission;
                    if (emission.enabled)
                    {
                        emission.enabled = false;
                        // Records that this plugin turned the emitter off, so it can be turned
                        // back on when the camera comes near.
                        _stoppedParticles.Add(ps);
                    }
                    continue; // Мы выключили, дальше нет смысла тратить время
                }
                else
                {
                    // Если близко - включаем (если мы выключили ранее)
                    var emission = ps.emission;
                    // Remove returns true only for emitters this plugin stopped, so only those get
                    // emission back.
                    if (_stoppedParticles.Remove(ps)) emission.enabled = true;
                }
            }
            
            // Сбрасываем индекс, если обработали весь список
            if (_particleIndex >= _allParticles.Count) _particleIndex = 0;
        }

        void OnDestroy()
        {
            // Unsubscribes so the static sceneLoaded event stops calling into a destroyed plugin.
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }
    }
}
