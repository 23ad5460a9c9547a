/*
 * Binds the optimizer's BepInEx settings and runs a Unity plugin that turns an aggressive
 * optimization mode on and off. Global graphics changes go to a GraphicsOptimizer, and per-object
 * work goes to a SceneObjectOptimizer component added to the plugin's own GameObject. The Enabled
 * entry is the single switch: the hotkey flips it, the SettingChanged handler passes the new value
 * to SetAggressiveMode, and that either applies and starts scanning or stops everything and
 * restores. Scene loads and edits to other settings re-run the apply steps, and each coroutine is
 * kept in a field so it can be stopped or kept from running twice.
 */
using System;
using System.Collections;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace REPOOptimizer
{
	/// <summary>
	/// Holds every setting as a ConfigEntry bound once in the constructor. The section and key
	/// strings set where each value is stored in the plugin's config file. Values that are already
	/// in the file are loaded in place of the defaults given here.
	/// </summary>
	internal sealed class OptimizerConfig
	{
		public ConfigEntry<bool> Enabled { get; }

		public ConfigEntry<KeyboardShortcut> ToggleHotkey { get; }

		public ConfigEntry<float> ScanIntervalSeconds { get; }

		public ConfigEntry<bool> VerboseLogging { get; }

		public ConfigEntry<bool> ReapplyQualitySettings { get; }

		public ConfigEntry<float> ReapplyIntervalSeconds { get; }

		public ConfigEntry<bool> EnableRenderScale { get; }

		public ConfigEntry<float> RenderScale { get; }

		public ConfigEntry<bool> EnableTextureMipLimit { get; }

		public ConfigEntry<int> TextureMipLimit { get; }

		public ConfigEntry<bool> DisableMsaa { get; }

		public ConfigEntry<bool> DisableAnisotropicFiltering { get; }

		public ConfigEntry<bool> DisableSoftParticles { get; }

		public ConfigEntry<bool> EnableLodControl { get; }

		public ConfigEntry<float> LodBias { get; }

		public ConfigEntry<int> MaximumLodLevel { get; }

		public ConfigEntry<bool> DisableShadowCascades { get; }

		public ConfigEntry<bool> DisableLodCrossFade { get; }

		public ConfigEntry<bool> DisableCameraHdr { get; }

		public ConfigEntry<bool> EnablePostProcessingCleanup { get; }

		public ConfigEntry<string> DisabledPostEffects { get; }

		public ConfigEntry<bool> PatchVolumeOnEnable { get; }

		public ConfigEntry<bool> EnableLightOptimization { get; }

		public ConfigEntry<bool> DisableLightShadows { get; }

		public ConfigEntry<float> ShadowDistance { get; }

		public ConfigEntry<bool> ForceVertexLighting { get; }

		public ConfigEntry<bool> PreservePlayerFlashlight { get; }

		public ConfigEntry<FlashlightRenderModeOption> FlashlightRenderMode { get; }

		public ConfigEntry<string> FlashlightNameHints { get; }

		public ConfigEntry<bool> EnableParticleOptimization { get; }

		public ConfigEntry<int> MaxParticles { get; }

		public ConfigEntry<bool> DisableParticleCollisions { get; }

		public ConfigEntry<bool> DisableParticleTriggers { get; }

		public OptimizerConfig(ConfigFile config)
		{
			this.Enabled = config.Bind<bool>("General", "Enabled", true, new ConfigDescription("EN: Enable aggressive optimization at startup. / RU: Включать агрессивную оптимизацию при запуске."));
			this.ToggleHotkey = config.Bind<KeyboardShortcut>("General", "ToggleHotkey", new KeyboardShortcut(KeyCode.F8), new ConfigDescription("EN: Hotkey to toggle aggressive mode in game. / RU: Горячая клавиша переключения агрессивного режима."));
			// The AcceptableValueRange keeps this value between 0.5 and 10 seconds. The same kind
			// of range limits every numeric entry below that has one.
			this.ScanIntervalSeconds = config.Bind<float>("General", "ScanIntervalSeconds", 2f, new ConfigDescription("EN: How often to look for newly spawned lights/particles. / RU: Интервал поиска новых источников света и частиц (сек).", new AcceptableValueRange<float>(0.5f, 10f)));
			this.VerboseLogging = config.Bind<bool>("General", "VerboseLogging", false, new ConfigDescription("EN: Log every scan and per-object details. / RU: Подробный лог каждого сканирования."));
			this.ReapplyQualitySettings = config.Bind<bool>("General", "ReapplyQualitySettings", true, new ConfigDescription("EN: Re-assert QualitySettings every few seconds, because the in-game graphics menu overwrites them. / RU: Повторно применять QualitySettings каждые несколько секунд, так как меню графики игры их перезаписывает."));
			// ReapplyQualityLoop reads this value again on every pass and also forces it to at
			// least 2 seconds, so the range and the loop agree on the minimum.
			this.ReapplyIntervalSeconds = config.Bind<float>("General", "ReapplyIntervalSeconds", 15f, new ConfigDescription("EN: How often to re-assert quality settings (seconds). / RU: Интервал автоматического переприменения настроек качества (сек).", new AcceptableValueRange<float>(2f, 120f)));
			this.EnableRenderScale = config.Bind<bool>("Rendering", "EnableRenderScale", true, new ConfigDescription("EN: Apply URP render scale. / RU: Применять URP render scale."));
			this.RenderScale = config.Bind<float>("Rendering", "RenderScale", 0.75f, new ConfigDescription("EN: URP render scale (0.5-1.0). Lower = faster, blurrier 3D. / RU: Масштаб рендера URP (0.5-1.0). Ниже = быстрее, но размытее 3D.", new AcceptableValueRange<float>(0.5f, 1f)));
			this.EnableTextureMipLimit = config.Bind<bool>("Rendering", "EnableTextureMipLimit", true, new ConfigDescription("EN: Reduce texture resolution via global mipmap limit. / RU: Снижать разрешение текстур через глобальный mipmap limit."));
			this.TextureMipLimit = config.Bind<int>("Rendering", "TextureMipLimit", 1, new ConfigDescription("EN: Texture mip limit: 0 = full, 1 = half, 2 = quarter, 3 = eighth. / RU: Лимит мип-уровней текстур: 0 = полное, 1 = половина, 2 = четверть, 3 = восьмая часть.", new AcceptableValueRange<int>(0, 3)));
			this.DisableMsaa = config.Bind<bool>("Rendering", "DisableMsaa", true, new ConfigDescription("EN: Disable MSAA in QualitySettings and URP asset. / RU: Отключить MSAA в QualitySettings и URP-ассете."));
			this.DisableAnisotropicFiltering = config.Bind<bool>("Rendering", "DisableAnisotropicFiltering", true, new ConfigDescription("EN: Disable anisotropic filtering. / RU: Отключить анизотропную фильтрацию."));
			this.DisableSoftParticles = config.Bind<bool>("Rendering", "DisableSoftParticles", true, new ConfigDescription("EN: Disable soft particles. / RU: Отключить мягкие частицы."));
			this.EnableLodControl = config.Bind<bool>("Rendering", "EnableLodControl", true, new ConfigDescription("EN: Apply LOD bias / maximum LOD level. / RU: Применять LOD bias и максимальный LOD-уровень."));
			this.LodBias = config.Bind<float>("Rendering", "LodBias", 0.55f, new ConfigDescription("EN: LOD bias. Lower = lower-detail LODs sooner. / RU: LOD bias. Ниже = раньше включаются низкодетальные LOD.", new AcceptableValueRange<float>(0.1f, 2f)));
			this.MaximumLodLevel = config.Bind<int>("Rendering", "MaximumLodLevel", 0, new ConfigDescription("EN: Maximum LOD level (0 = all LODs, 1+ = more aggressive). / RU: Максимальный LOD-уровень (0 = все LOD, 1+ = агрессивнее).", new AcceptableValueRange<int>(0, 2)));
			this.DisableShadowCascades = config.Bind<bool>("Rendering", "DisableShadowCascades", true, new ConfigDescription("EN: Set shadow cascades to 0 (free once shadows are disabled). / RU: Обнулить каскады теней (бесплатно, когда тени уже отключены)."));
			this.DisableLodCrossFade = config.Bind<bool>("Rendering", "DisableLodCrossFade", true, new ConfigDescription("EN: Disable LOD cross-fade to remove popping and save CPU. / RU: Отключить LOD cross-fade, чтобы убрать «прыжки» объектов и разгрузить CPU."));
			this.DisableCameraHdr = config.Bind<bool>("Rendering", "DisableCameraHdr", false, new ConfigDescription("EN: Disable HDR on scene cameras. Saves fill rate, slightly changes lighting. / RU: Отключить HDR у камер сцены. Экономит fill rate, немного меняет освещение."));
			this.EnablePostProcessingCleanup = config.Bind<bool>("Post-Processing", "EnablePostProcessingCleanup", true, new ConfigDescription("EN: Disable only heavy post-processing effects, keep color/exposure. / RU: Отключать только тяжёлые пост-эффекты, сохраняя цвет и экспозицию."));
			// The default list holds effect names from both URP and Post-Processing v2, so one
			// list covers whichever stack a scene uses.
			this.DisabledPostEffects = config.Bind<string>("Post-Processing", "DisabledPostEffects", "Bloom,MotionBlur,ScreenSpaceAmbientOcclusion,DepthOfField,ChromaticAberration,FilmGrain,Vignette,AmbientOcclusion,Grain", new ConfigDescription("EN: Comma-separated effect type names to disable. / RU: Имена типов эффектов через запятую. URP: Bloom, MotionBlur, ScreenSpaceAmbientOcclusion, DepthOfField, ChromaticAberration, FilmGrain, Vignette. PPv2: Bloom, MotionBlur, AmbientOcclusion, DepthOfField, ChromaticAberration, Grain, Vignette."));
			this.PatchVolumeOnEnable = config.Bind<bool>("Post-Processing", "PatchVolumeOnEnable", true, new ConfigDescription("EN: Harmony patch Volume.OnEnable/PostProcessVolume.OnEnable so new volumes are cleaned automatically. / RU: Harmony-патч OnEnable новых Volume/PostProcessVolume."));
			this.EnableLightOptimization = config.Bind<bool>("Lighting", "EnableLightOptimization", true, new ConfigDescription("EN: Optimize lights and global shadows. / RU: Оптимизировать источники света и глобальные тени."));
			this.DisableLightShadows = config.Bind<bool>("Lighting", "DisableLightShadows", true, new ConfigDescription("EN: Disable all real-time shadows. / RU: Отключить все реалтайм-тени."));
			this.ShadowDistance = config.Bind<float>("Lighting", "ShadowDistance", 0f, new ConfigDescription("EN: Global shadow distance in meters when shadows are optimized (0 = fully remove). / RU: Дальность теней в метрах при оптимизации освещения (0 = полностью убрать).", new AcceptableValueRange<float>(0f, 200f)));
			this.ForceVertexLighting = config.Bind<bool>("Lighting", "ForceVertexLighting", true, new ConfigDescription("EN: Force vertex lighting for non-flashlight lights. / RU: Вершинное освещение для всех источников, кроме фонарика."));
			this.PreservePlayerFlashlight = config.Bind<bool>("Lighting", "PreservePlayerFlashlight", true, new ConfigDescription("EN: Keep the player flashlight on Auto/ForcePixel to avoid blocky walls. / RU: Оставлять фонарик игрока на Auto/ForcePixel, чтобы стены не стали «лесенкой»."));
			this.FlashlightRenderMode = config.Bind<FlashlightRenderModeOption>("Lighting", "FlashlightRenderMode", FlashlightRenderModeOption.Auto, new ConfigDescription("EN: Render mode for detected player flashlight. / RU: Режим рендера для найденного фонарика игрока."));
			// Only the parts between commas count, and any one of them can mark a light as the
			// flashlight.
			this.FlashlightNameHints = config.Bind<string>("Lighting", "FlashlightNameHints", "flashlight,torch,lantern,headlamp,player", new ConfigDescription("EN: Comma-separated name fragments used to detect the player flashlight. / RU: Фрагменты имён для поиска фонарика игрока через запятую."));
			this.EnableParticleOptimization = config.Bind<bool>("Particles", "EnableParticleOptimization", true, new ConfigDescription("EN: Limit particle counts and disable particle physics. / RU: Ограничивать количество частиц и отключать физику частиц."));
			this.MaxParticles = config.Bind<int>("Particles", "MaxParticles", 25, new ConfigDescription("EN: Maximum particles per ParticleSystem. / RU: Максимум частиц на одну ParticleSystem.", new AcceptableValueRange<int>(0, 1000)));
			this.DisableParticleCollisions = config.Bind<bool>("Particles", "DisableParticleCollisions", true, new ConfigDescription("EN: Disable ParticleSystem collision module. / RU: Отключить модуль коллизий частиц."));
			this.DisableParticleTriggers = config.Bind<bool>("Particles", "DisableParticleTriggers", true, new ConfigDescription("EN: Disable ParticleSystem trigger module. / RU: Отключить модуль триггеров частиц."));
		}
	}

	/// <summary>
	/// BepInProcess limits loading to the game's executable. The soft dependency makes BepInEx load
	/// the named plugin first when it is present, but this plugin still loads without it.
	/// </summary>
	[BepInPlugin(PluginGuid, PluginName, PluginVersion)]
	[BepInProcess("REPO.exe")]
	[BepInDependency("nickklmao.repoconfig", BepInDependency.DependencyFlags.SoftDependency)]
	public sealed class Plugin : BaseUnityPlugin
	{
		/// <summary>
		/// Set in Awake and cleared at the end of OnDestroy, so it is null before load and after
		/// teardown.
		/// </summary>
		internal static Plugin Instance { get; private set; }

		/// <summary>
		/// The order matters here. _config must exist before the SettingChanged handler is
		/// attached, because the handler reads it. The Harmony instance is made before
		/// GraphicsOptimizer so that it can patch through it.
		/// </summary>
		private void Awake()
		{
			Plugin.Instance = this;
			this._config = new OptimizerConfig(base.Config);
			base.Config.SettingChanged += this.OnConfigSettingChanged;
			this._harmony = new Harmony(PluginGuid);
			this._graphics = new GraphicsOptimizer(base.Logger, this._config, this._harmony);
			this._sceneObjects = base.gameObject.AddComponent<SceneObjectOptimizer>();
			this._sceneObjects.Initialize(base.Logger, this._config);
			this._hotkey = new HotkeyService(base.Logger, this._config.ToggleHotkey);
			SceneManager.sceneLoaded += this.OnSceneLoaded;
			// The mode is taken straight from the config and does not go through
			// SetAggressiveMode, so nothing is applied yet. InitialApplyRoutine does the first
			// apply one frame later.
			this._aggressiveMode = this._config.Enabled.Value;
			this._graphics.IsEnabled = this._aggressiveMode;
			base.Logger.LogInfo(PluginName + " v" + PluginVersion + " loaded. Aggressive mode: " + (this._aggressiveMode ? "ON" : "OFF") + ".");
			base.StartCoroutine(this.InitialApplyRoutine());
		}

		/// <summary>
		/// Unity runs Start as a coroutine. It waits one frame before setting up the input
		/// fallback, and the setup is tried again after every scene load.
		/// </summary>
		private IEnumerator Start()
		{
			yield return null;
			if (this._hotkey != null)
			{
				this._hotkey.TryInitializeInputSystemFallback();
			}
		}

		private IEnumerator InitialApplyRoutine()
		{
			yield return null;
			if (this._aggressiveMode)
			{
				this.EnableAggressiveMode();
			}
		}

		/// <summary>
		/// Any pending scene apply is stopped before a new one starts. When scenes load quickly one
		/// after another, only the newest scene gets the one-frame-delayed apply.
		/// </summary>
		private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
		{
			if (!this._aggressiveMode)
			{
				return;
			}
			if (this._sceneApplyCoroutine != null)
			{
				base.StopCoroutine(this._sceneApplyCoroutine);
			}
			this._sceneApplyCoroutine = base.StartCoroutine(this.ApplyAfterSceneLoad(scene.name));
		}

		private IEnumerator ApplyAfterSceneLoad(string sceneName)
		{
			yield return null;
			// The mode is checked again after the wait frame, because it may have been turned off
			// during that frame.
			if (!this._aggressiveMode)
			{
				this._sceneApplyCoroutine = null;
				yield break;
			}
			try
			{
				this._graphics.ApplySettings();
				this._graphics.ScanVolumes();
				// Global settings and volumes come first. Then the scene object scan starts, and
				// the summary log waits for that scan to finish.
				this._sceneObjects.OnSceneLoaded();
				if (this._hotkey != null)
				{
					this._hotkey.TryInitializeInputSystemFallback();
				}
				base.Logger.LogInfo("[Scene] '" + sceneName + "' global settings applied; scene scan started.");
				this.StartSummaryLog();
			}
			catch (Exception ex)
			{
				base.Logger.LogError("[Scene] Failed to apply scene optimization: " + ex);
			}
			// The field is cleared on both success and failure, because the catch logs the error
			// and does not rethrow.
			this._sceneApplyCoroutine = null;
		}

		/// <summary>
		/// Live re-applies are limited to one per 0.5 seconds. _nextLiveApplyTime starts at 0, so
		/// the first change is applied at once. For example, a change at t=10.0 applies then;
		/// changes at 10.1 and 10.3 only set the dirty flag and are applied together on the first
		/// frame at or after 10.5.
		/// </summary>
		private void Update()
		{
			if (this._aggressiveMode && this._settingsDirty && Time.realtimeSinceStartup >= this._nextLiveApplyTime)
			{
				this._settingsDirty = false;
				this._nextLiveApplyTime = Time.realtimeSinceStartup + 0.5f;
				this.ReapplyLiveSettings();
			}
			// While a toggle is queued, the hotkey is not polled, so one press cannot queue two
			// toggles.
			if (this._hotkey == null || this._toggleQueued)
			{
				return;
			}
			if (this._hotkey.WasPressed())
			{
				this._toggleQueued = true;
				base.StartCoroutine(this.ProcessToggleNextFrame());
			}
		}

		private IEnumerator ProcessToggleNextFrame()
		{
			yield return null;
			this._toggleQueued = false;
			this.ToggleAggressiveMode();
		}

		/// <summary>
		/// Flips the config entry rather than the mode itself. The SettingChanged event then calls
		/// SetAggressiveMode, so the hotkey and a config edit both take the same path.
		/// </summary>
		private void ToggleAggressiveMode()
		{
			if (this._config == null || this._config.Enabled == null)
			{
				return;
			}
			this._config.Enabled.Value = !this._config.Enabled.Value;
		}

		private void SetAggressiveMode(bool enabled)
		{
			// Setting the mode to its current state does nothing, which stops a second apply or a
			// double restore.
			if (enabled == this._aggressiveMode)
			{
				return;
			}
			if (enabled)
			{
				this.EnableAggressiveMode();
				base.Logger.LogInfo("[Config] Aggressive mode ON.");
				return;
			}
			this.DisableAggressiveMode();
			base.Logger.LogInfo("[Config] Aggressive mode OFF. Original settings restored.");
		}

		/// <summary>
		/// A change to Enabled switches the mode at once. A change to any other entry only marks
		/// the settings dirty, and only while the mode is on; while it is off, no re-apply is
		/// scheduled.
		/// </summary>
		private void OnConfigSettingChanged(object sender, SettingChangedEventArgs e)
		{
			if (e == null || e.ChangedSetting == null)
			{
				return;
			}
			if (e.ChangedSetting == this._config.Enabled)
			{
				this.SetAggressiveMode(this._config.Enabled.Value);
				return;
			}
			if (this._aggressiveMode)
			{
				this._settingsDirty = true;
			}
		}

		private void ReapplyLiveSettings()
		{
			try
			{
				this._graphics.ApplySettings();
				this._graphics.ScanVolumes();
				// The scene object pass runs again only if scanning is already running, so a live
				// edit cannot start scanning on its own.
				if (this._sceneObjects != null && this._sceneObjects.IsRunning)
				{
					this._sceneObjects.OnSceneLoaded();
				}
				base.Logger.LogInfo("[Config] Settings changed; optimizer re-applied live.");
			}
			catch (Exception ex)
			{
				base.Logger.LogWarning("[Config] Live re-apply failed: " + ex.Message);
			}
		}

		private void EnableAggressiveMode()
		{
			// The flag is set before the try, so the mode stays on even if applying throws. Then
			// the reapply loop and scene re-applies keep trying.
			this._aggressiveMode = true;
			try
			{
				this._graphics.IsEnabled = true;
				this._graphics.Apply();
				this._sceneObjects.StartScanning(true);
				// A reapply loop that is already running is kept, so there is never more than one.
				if (this._reapplyCoroutine == null)
				{
					this._reapplyCoroutine = base.StartCoroutine(this.ReapplyQualityLoop());
				}
				base.Logger.LogInfo("[Optimizer] Aggressive mode ON; applying settings and scanning the scene...");
				this.StartSummaryLog();
			}
			catch (Exception ex)
			{
				base.Logger.LogError("[Optimizer] Failed to enable aggressive mode: " + ex);
			}
		}

		private void DisableAggressiveMode()
		{
			// Every coroutine is stopped before anything is restored, so no pending apply or
			// reapply can overwrite the restored values afterward.
			this._aggressiveMode = false;
			try
			{
				if (this._sceneApplyCoroutine != null)
				{
					base.StopCoroutine(this._sceneApplyCoroutine);
					this._sceneApplyCoroutine = null;
				}
				if (this._summaryCoroutine != null)
				{
					base.StopCoroutine(this._summaryCoroutine);
					this._summaryCoroutine = null;
				}
				if (this._reapplyCoroutine != null)
				{
					base.StopCoroutine(this._reapplyCoroutine);
					this._reapplyCoroutine = null;
				}
				// Scanning is stopped before RestoreAll, so no scan can change objects again once
				// they are restored.
				this._sceneObjects.StopScanning();
				this._sceneObjects.RestoreAll();
				this._graphics.IsEnabled = false;
				this._graphics.Restore();
				base.Logger.LogInfo("[Optimizer] Restored QualitySettings, post-processing and scene objects.");
			}
			catch (Exception ex)
			{
				base.Logger.LogError("[Optimizer] Failed to restore original settings: " + ex);
			}
		}

		private void StartSummaryLog()
		{
			if (this._summaryCoroutine != null)
			{
				base.StopCoroutine(this._summaryCoroutine);
			}
			// Any earlier summary is replaced, so only the latest apply writes a summary.
			this._summaryCoroutine = base.StartCoroutine(this.LogSummaryAfterFirstScan());
		}

		/// <summary>
		/// Waits until ScanGeneration moves past the value it had at the start, which means a scan
		/// has finished, or until the mode turns off or 10 seconds pass. For example, if the
		/// generation is 3 at the start, the summary is written when it reaches 4. If the mode
		/// turns off first, nothing is logged.
		/// </summary>
		private IEnumerator LogSummaryAfterFirstScan()
		{
			int generation = this._sceneObjects.ScanGeneration;
			float deadline = Time.realtimeSinceStartup + 10f;
			while (this._aggressiveMode && this._sceneObjects.ScanGeneration == generation && Time.realtimeSinceStartup < deadline)
			{
				yield return null;
			}
			if (this._aggressiveMode)
			{
				base.Logger.LogInfo("[Optimizer] Summary: URP asset=" + (this._graphics.LastUrpFound ? "found" : "none")
					+ ", renderScale=" + (this._graphics.LastRenderScaleApplied ? this._config.RenderScale.Value.ToString("0.00") : "n/a")
					+ ", MSAA=" + (this._graphics.LastMsaaApplied ? "off" : "n/a")
					+ ", volumes=" + this._graphics.LastVolumesScanned.ToString()
					+ ", post-FX disabled=" + this._graphics.LastEffectsDisabled.ToString()
					+ ", lights=" + this._sceneObjects.TotalLightsChanged.ToString() + "/" + this._sceneObjects.TotalLightsProcessed.ToString()
					+ ", particles=" + this._sceneObjects.TotalParticlesChanged.ToString() + "/" + this._sceneObjects.TotalParticlesProcessed.ToString()
					+ ", cameras HDR off=" + this._sceneObjects.LastNewCameras.ToString() + ".");
			}
			this._summaryCoroutine = null;
		}

		private IEnumerator ReapplyQualityLoop()
		{
			while (this._aggressiveMode)
			{
				// The interval is read on every pass, so a changed setting takes effect from the
				// next wait. A configured value under 2 is raised to 2.
				float seconds = Mathf.Max(2f, this._config.ReapplyIntervalSeconds.Value);
				yield return new WaitForSeconds(seconds);
				// Both checks run after the wait. A loop that was running before the mode turned
				// off or the reapply option was disabled then skips that pass.
				if (this._aggressiveMode && this._config.ReapplyQualitySettings.Value)
				{
					try
					{
						this._graphics.ApplySettings();
					}
					catch (Exception ex)
					{
						base.Logger.LogWarning("[Optimizer] QualitySettings reapply failed: " + ex.Message);
					}
				}
			}
			// The field is only reached when the loop ends because the mode is off.
			// DisableAggressiveMode normally stops the loop first and clears the field itself.
			this._reapplyCoroutine = null;
		}

		/// <summary>
		/// The handlers are removed first, so config or scene events during teardown cannot start
		/// new work. Then coroutines are stopped, scene objects and graphics are restored, the
		/// component is destroyed, and the Harmony patches are removed.
		/// </summary>
		private void OnDestroy()
		{
			try
			{
				base.Config.SettingChanged -= this.OnConfigSettingChanged;
				SceneManager.sceneLoaded -= this.OnSceneLoaded;
				if (this._sceneApplyCoroutine != null)
				{
					base.StopCoroutine(this._sceneApplyCoroutine);
				}
				if (this._summaryCoroutine != null)
				{
					base.StopCoroutine(this._summaryCoroutine);
				}
				if (this._reapplyCoroutine != null)
				{
					base.StopCoroutine(this._reapplyCoroutine);
				}
				if (this._sceneObjects != null)
				{
					this._sceneObjects.StopScanning();
					this._sceneObjects.RestoreAll();
					UnityEngine.Object.Destroy(this._sceneObjects);
				}
				if (this._graphics != null)
				{
					this._graphics.IsEnabled = false;
					this._graphics.Restore();
				}
				if (this._harmony != null)
				{
					this._harmony.UnpatchSelf();
				}
			}
			catch (Exception ex)
			{
				base.Logger.LogError("[Optimizer] Cleanup failed: " + ex);
			}
			// Cleared outside the try, so it is reset even if cleanup throws.
			Plugin.Instance = null;
		}

		public const string PluginGuid = "com.evnonix.repooptimizer";

		public const string PluginName = "R.E.P.O. Performance Optimizer";

		public const string PluginVersion = "1.2.0";

		private Harmony _harmony;

		private OptimizerConfig _config;

		private GraphicsOptimizer _graphics;

		private SceneObjectOptimizer _sceneObjects;

		private HotkeyService _hotkey;

		/// <summary>
		/// The mode actually in effect. It can differ from Enabled.Value between Awake and the
		/// first apply, and while a toggle is queued.
		/// </summary>
		private bool _aggressiveMode;

		private Coroutine _sceneApplyCoroutine;

		private Coroutine _summaryCoroutine;

		private Coroutine _reapplyCoroutine;

		/// <summary>
		/// True from the frame a hotkey press is seen until ProcessToggleNextFrame runs on the next
		/// frame.
		/// </summary>
		private bool _toggleQueued;

		/// <summary>
		/// Set by edits to settings other than Enabled while the mode is on. Update clears it when
		/// it runs the throttled live re-apply.
		/// </summary>
		private bool _settingsDirty;

		/// <summary>
		/// The earliest time, in realtimeSinceStartup seconds, at which the next live re-apply may
		/// run.
		/// </summary>
		private float _nextLiveApplyTime;
	}
}
