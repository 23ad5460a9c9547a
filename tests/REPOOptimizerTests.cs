/*
 * Tests for the REPOOptimizer plug-in run it inside the host's simulated engine. Each test sets up
 * quality settings, a URP pipeline asset, volumes, lights, particles or saved config, then loads
 * the plug-in and steps frames. The tests check that settings are lowered while the mode is on and
 * put back when Enabled turns false, when the hotkey is pressed or when the plug-in is destroyed.
 * The first apply lands one frame after load and the scene scan lands the frame after that, so
 * LoadAndScan steps twice before any assertion on scanned objects.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using Xunit;
using Plugin = REPOOptimizer.Plugin;
using PpBloom = UnityEngine.Rendering.PostProcessing.Bloom;
using PpColorGrading = UnityEngine.Rendering.PostProcessing.ColorGrading;
using PpProfile = UnityEngine.Rendering.PostProcessing.PostProcessProfile;
using PpVolume = UnityEngine.Rendering.PostProcessing.PostProcessVolume;

public class REPOOptimizerTests : HostTest
{
    /// <summary>
    /// Used both as the config file stem and as the Harmony id that the unload test checks for
    /// leftover patches.
    /// </summary>
    private const string Guid = "com.evnonix.repooptimizer";

    /// <summary>
    /// Reads the file from disk on each access, so assertions see saves made after load, such as
    /// the hotkey writing Enabled = False.
    /// </summary>
    private string ConfigText => File.ReadAllText(Path.Combine(ConfigDir, Guid + ".cfg"));

    /// <summary>
    /// Escaping makes characters like '.' or '[' match literally; the count covers the whole log,
    /// which lets a test tell one live re-apply from two.
    /// </summary>
    private int Count(string text) => Regex.Matches(Log, Regex.Escape(text)).Count;

    private static UniversalRenderPipelineAsset UsePipelineAsset()
    {
        UniversalRenderPipelineAsset asset = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
        // The asset must be set before load so the plug-in finds it; without one the plug-in logs
        // that no SRP asset was found and skips render scale and MSAA.
        QualitySettings.renderPipeline = asset;
        return asset;
    }

    /// <summary>A URP volume holding the effects; its OnEnable runs once the profile is set, as on a scene load.</summary>
    private static T AddVolume<T>(params VolumeComponent[] effects) where T : VolumeComponent
    {
        Volume volume = new GameObject("Global Volume").AddComponent<Volume>();
        // Disabling first keeps OnEnable from running against an empty profile, and re-enabling
        // fires it once with every effect present, just as a scene load would.
        volume.enabled = false;
        volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
        volume.profile.components.AddRange(effects);
        volume.enabled = true;
        // Hands back the first passed effect of type T so the caller can inspect it; First throws
        // if no effect of that type was given.
        return effects.OfType<T>().First();
    }

    private static T Effect<T>() where T : ScriptableObject => ScriptableObject.CreateInstance<T>();

    /// <summary>Loads the plug-in and steps past its first apply and first scene scan.</summary>
    private static Plugin LoadAndScan()
    {
        Plugin plugin = Load<Plugin>();
        EngineHost.Step(2);
        return plugin;
    }

    [Fact]
    public void Load_BindsConfigAndAppliesOneFrameLaterWhenOn()
    {
        Load<Plugin>();

        Assert.Contains("[Info: R.E.P.O. Performance Optimizer] R.E.P.O. Performance Optimizer v1.2.0 loaded. Aggressive mode: ON.", Log);
        Assert.Contains("[General]", ConfigText);
        // Antialiasing is still at its starting 4 right after load, which shows the apply is
        // deferred by one frame.
        Assert.Equal(4, QualitySettings.antiAliasing);
        EngineHost.Step();
        Assert.Equal(0, QualitySettings.antiAliasing);
    }

    [Fact]
    public void Load_StartsOffWhenSavedEnabledIsFalse()
    {
        // Saved before Load so the value is read when the entry is bound.
        SaveConfig(Guid, "[General]\nEnabled = false\n");
        Load<Plugin>();
        // Three simulated seconds is well past the first apply and scan, so any deferred change
        // would have shown by now.
        EngineHost.Run(3f);

        Assert.Contains("loaded. Aggressive mode: OFF.", Log);
        Assert.Equal(4, QualitySettings.antiAliasing);
    }

    [Fact]
    public void QualitySettings_LoweredWhileOnAndRestoredWhenOff()
    {
        Plugin plugin = LoadAndScan();

        Assert.Equal(1, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(AnisotropicFiltering.Disable, QualitySettings.anisotropicFiltering);
        Assert.False(QualitySettings.softParticles);
        Assert.Equal(0.55f, QualitySettings.lodBias);
        Assert.Equal(ShadowQuality.Disable, QualitySettings.shadows);
        Assert.Equal(0f, QualitySettings.shadowDistance);
        Assert.Equal(0, QualitySettings.shadowCascades);
        Assert.False(QualitySettings.enableLODCrossFade);

        // No step follows the change, so the restore happens at once, back to the values in place
        // before load.
        Entry<bool>(plugin, "General", "Enabled").Value = false;

        Assert.Equal(0, QualitySettings.globalTextureMipmapLimit);
        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Equal(AnisotropicFiltering.ForceEnable, QualitySettings.anisotropicFiltering);
        Assert.True(QualitySettings.softParticles);
        Assert.Equal(2f, QualitySettings.lodBias);
        Assert.Equal(ShadowQuality.All, QualitySettings.shadows);
        Assert.Equal(150f, QualitySettings.shadowDistance);
        Assert.Equal(4, QualitySettings.shadowCascades);
        Assert.True(QualitySettings.enableLODCrossFade);
    }

    [Fact]
    public void PipelineAsset_RenderScaleAndMsaaLoweredAndRestored()
    {
        UniversalRenderPipelineAsset asset = UsePipelineAsset();
        Plugin plugin = LoadAndScan();

        // With the mode on, render scale drops to 0.75 and MSAA to a single sample; turning
        // Enabled off puts back 1 and 4.
        Assert.Equal(0.75f, asset.renderScale);
        Assert.Equal(1, asset.msaaSampleCount);
        Entry<bool>(plugin, "General", "Enabled").Value = false;
        Assert.Equal(1f, asset.renderScale);
        Assert.Equal(4, asset.msaaSampleCount);
    }

    [Fact]
    public void PipelineAsset_RenderScaleClampedToHalf()
    {
        // A saved 0.3 is below the floor, so it is clamped up to 0.5.
        SaveConfig(Guid, "[Rendering]\nRenderScale = 0.3\n");
        UniversalRenderPipelineAsset asset = UsePipelineAsset();
        LoadAndScan();

        Assert.Equal(0.5f, asset.renderScale);
    }

    [Fact]
    public void PipelineAsset_NoneIsReportedAndSkipped()
    {
        LoadAndScan();

        Assert.Contains("[Rendering] No SRP asset detected (Built-in Render Pipeline?). URP renderScale/MSAA skipped.", Log);
        Assert.Contains("[Optimizer] Summary: URP asset=none, renderScale=n/a, MSAA=n/a,", Log);
    }

    [Fact]
    public void PostProcessing_HeavyEffectsOffColourKeptAndBackWhenOff()
    {
        Bloom bloom = Effect<Bloom>();
        Tonemapping tonemapping = Effect<Tonemapping>();
        // The URP volume holds bloom, vignette and tonemapping, and the post-processing stack
        // volume holds bloom and colour grading; only the heavy effects are switched off, while
        // the tonemapping and colour grading ones stay active.
        AddVolume<Bloom>(bloom, Effect<Vignette>(), tonemapping);
        // Unlike AddVolume, this volume is enabled before its profile is set, so it can only be
        // affected through the scene scan.
        PpVolume ppVolume = new GameObject("PP Volume").AddComponent<PpVolume>();
        ppVolume.profile = Effect<PpProfile>();
        PpBloom ppBloom = Effect<PpBloom>();
        PpColorGrading colorGrading = Effect<PpColorGrading>();
        ppVolume.profile.settings.AddRange(new UnityEngine.Rendering.PostProcessing.PostProcessEffectSettings[] { ppBloom, colorGrading });
        Plugin plugin = LoadAndScan();

        Assert.False(bloom.active);
        Assert.True(tonemapping.active);
        Assert.False(ppBloom.active);
        Assert.True(colorGrading.active);

        Entry<bool>(plugin, "General", "Enabled").Value = false;
        Assert.True(bloom.active);
        Assert.True(ppBloom.active);
    }

    [Fact]
    public void PostProcessing_VolumeEnabledLaterIsCleanedByTheOnEnablePatch()
    {
        LoadAndScan();

        // The volume is enabled after the scan and no frame is stepped, so only the OnEnable hook
        // can have switched its bloom off.
        Bloom bloom = AddVolume<Bloom>(Effect<Bloom>());

        Assert.False(bloom.active);
    }

    [Fact]
    public void PostProcessing_NamesSplitOnCommasAndSemicolonsIgnoreCaseAndNeverReachColourEffects()
    {
        // Both ';' and ',' separate names, the empty item between the two commas is dropped and
        // case is ignored; Tonemapping is listed but must stay active as a colour effect.
        SaveConfig(Guid, "[Post-Processing]\nDisabledPostEffects = bloom; VIGNETTE,,Tonemapping\n");
        Bloom bloom = Effect<Bloom>();
        Vignette vignette = Effect<Vignette>();
        Tonemapping tonemapping = AddVolume<Tonemapping>(bloom, vignette, Effect<Tonemapping>());
        LoadAndScan();

        Assert.False(bloom.active);
        Assert.False(vignette.active);
        Assert.True(tonemapping.active);
    }

    [Fact]
    public void PostProcessing_RestoreLeavesAnEffectThatWasAlreadyOffOff()
    {
        Vignette vignette = AddVolume<Vignette>(Effect<Vignette>());
        // Switched off before load; restoring must not turn on an effect the plug-in did not turn
        // off.
        vignette.active = false;
        Plugin plugin = LoadAndScan();

        Entry<bool>(plugin, "General", "Enabled").Value = false;

        Assert.False(vignette.active);
    }

    [Fact]
    public void SceneObjects_OptimizedNewOnesPickedUpAndOriginalsRestored()
    {
        // Camera HDR is only disabled when this option is set.
        SaveConfig(Guid, "[Rendering]\nDisableCameraHdr = true\n");
        Camera camera = MainCamera();
        Light lamp = AddLight("Ceiling Lamp", LightType.Point, 8f);
        Light flashlight = AddLight("PlayerFlashlight", LightType.Spot, 25f);
        // The flashlight starts at ForcePixel, is set to Auto while the mode is on, and gets
        // ForcePixel back on restore, while ordinary lamps are forced to vertex lighting.
        flashlight.renderMode = LightRenderMode.ForcePixel;
        ParticleSystem dust = AddParticles(new Vector3(0f, 0f, 5f));
        Plugin plugin = LoadAndScan();

        Assert.Equal(LightShadows.None, lamp.shadows);
        Assert.Equal(LightRenderMode.ForceVertex, lamp.renderMode);
        Assert.Equal(LightRenderMode.Auto, flashlight.renderMode);
        // Particle count is capped from the starting 1000 down to 25, and collision and trigger
        // modules are turned off.
        Assert.Equal(25, dust.main.maxParticles);
        Assert.False(dust.collision.enabled);
        Assert.False(dust.trigger.enabled);
        Assert.False(camera.allowHDR);

        Light spawned = AddLight("Spawned Lamp", LightType.Point, 8f);
        // The new light must be picked up by a later rescan within 2.1 simulated seconds, with no
        // scene load.
        EngineHost.Run(2.1f);
        Assert.Equal(LightRenderMode.ForceVertex, spawned.renderMode);

        Entry<bool>(plugin, "General", "Enabled").Value = false;
        Assert.Equal(LightShadows.Soft, lamp.shadows);
        Assert.Equal(LightRenderMode.Auto, lamp.renderMode);
        Assert.Equal(LightRenderMode.ForcePixel, flashlight.renderMode);
        // Lights found by a rescan are tracked for restore too, so the spawned lamp gets its soft
        // shadows back.
        Assert.Equal(LightShadows.Soft, spawned.shadows);
        Assert.Equal(1000, dust.main.maxParticles);
        Assert.True(dust.collision.enabled && dust.trigger.enabled);
        Assert.True(camera.allowHDR);
    }

    [Fact]
    public void SceneObjects_FlashlightFoundByTrimmedHintsIgnoringCase()
    {
        // The hints carry spaces around them; "Miner_HEADLAMP" matches "HeadLamp" once trimmed and
        // compared without case, while "PlayerFlashlight" matches no hint and is treated as a
        // normal lamp.
        SaveConfig(Guid, "[Lighting]\nFlashlightRenderMode = ForcePixel\nFlashlightNameHints =  HeadLamp , torch\n");
        Light headlamp = AddLight("Miner_HEADLAMP", LightType.Spot, 20f);
        Light flashlight = AddLight("PlayerFlashlight", LightType.Spot, 20f);
        LoadAndScan();

        Assert.Equal(LightRenderMode.ForcePixel, headlamp.renderMode);
        Assert.Equal(LightRenderMode.ForceVertex, flashlight.renderMode);
    }

    [Fact]
    public void SceneObjects_ParticleCapKeepsALowerOriginal()
    {
        ParticleSystem small = AddParticles(new Vector3(0f, 0f, 5f), maxParticles: 10);
        LoadAndScan();

        // The cap only lowers: 10 is already under 25, so it is kept.
        Assert.Equal(10, small.main.maxParticles);
    }

    [Fact]
    public void Summary_LoggedAfterTheFirstScan()
    {
        UsePipelineAsset();
        MainCamera();
        AddLight("Lamp", LightType.Point, 8f);
        AddParticles(new Vector3(0f, 0f, 5f));
        AddVolume<Bloom>(Effect<Bloom>());
        Load<Plugin>();

        // After the first frame only the global apply has run, and the summary is written after
        // the scan on the next frame.
        EngineHost.Step();
        Assert.DoesNotContain("Summary", Log);
        EngineHost.Step();
        // One lamp, one particle system and one bloom in one volume give the counts 1/1, 1/1 and
        // post-FX disabled=1; no camera had HDR on, so that count is 0.
        Assert.Contains("[Optimizer] Summary: URP asset=found, renderScale=0.75, MSAA=off, volumes=1, post-FX disabled=1, lights=1/1, particles=1/1, cameras HDR off=0.", Log);
    }

    [Fact]
    public void Hotkey_F8FlipsAndSavesEnabled()
    {
        LoadAndScan();

        EngineHost.Press(KeyCode.F8);
        // Two frames give the input poll time to see the press and toggle; the new Enabled value
        // is also written to the config file.
        EngineHost.Step(2);
        Assert.Contains("[Config] Aggressive mode OFF. Original settings restored.", Log);
        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Contains("Enabled = False", ConfigText);

        EngineHost.Press(KeyCode.F8);
        EngineHost.Step(2);
        Assert.Equal(0, QualitySettings.antiAliasing);
    }

    [Fact]
    public void Hotkey_WorksThroughTheInputSystemWhenLegacyInputIsOff()
    {
        // With legacy Input off, the hotkey has to be read through the Input System fallback.
        EngineHost.LegacyInputEnabled = false;
        LoadAndScan();

        EngineHost.Press(KeyCode.F8);
        EngineHost.Step(2);

        Assert.Contains("[Hotkey] Legacy UnityEngine.Input is disabled; using the Input System fallback.", Log);
        Assert.Equal(4, QualitySettings.antiAliasing);
    }

    [Fact]
    public void Hotkey_FiresOnlyWhileItsModifierIsHeld()
    {
        // A key plus a modifier: pressing F8 alone must do nothing, so antialiasing stays at 0
        // until LeftControl is also held.
        SaveConfig(Guid, "[General]\nToggleHotkey = F8 + LeftControl\n");
        EngineHost.LegacyInputEnabled = false;
        LoadAndScan();

        EngineHost.Press(KeyCode.F8);
        EngineHost.Step(2);
        Assert.Equal(0, QualitySettings.antiAliasing);

        EngineHost.Hold(KeyCode.LeftControl);
        EngineHost.Press(KeyCode.F8);
        EngineHost.Step(2);
        Assert.Equal(4, QualitySettings.antiAliasing);
    }

    [Fact]
    public void Hotkey_UnsupportedKeyDisablesTheInputSystemPath()
    {
        // "None" cannot be mapped to a key, so the hotkey is disabled and the Input System path
        // reports it is not ready.
        SaveConfig(Guid, "[General]\nToggleHotkey = None\n");
        EngineHost.LegacyInputEnabled = false;
        LoadAndScan();

        Assert.Contains("[Hotkey] Unsupported hotkey: None. Hotkey disabled.", Log);
        Assert.Contains("[Hotkey] Input System fallback is not ready or unavailable; hotkey is disabled.", Log);
    }

    [Fact]
    public void SceneLoad_ReappliesSettingsAndScansTheNewScene()
    {
        LoadAndScan();
        // Changed between loads so the test can see the scene load apply the settings again.
        QualitySettings.antiAliasing = 8;

        SceneManager.LoadScene("Level 2");
        // The lamp is added after LoadScene and three frames are stepped, which covers the apply
        // and the scan of the new scene.
        Light lamp = AddLight("Lamp", LightType.Point, 8f);
        EngineHost.Step(3);

        Assert.Contains("[Scene] 'Level 2' global settings applied; scene scan started.", Log);
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(LightShadows.None, lamp.shadows);
    }

    [Fact]
    public void LiveConfigChange_ReappliedAndEnabledSwitchesTheMode()
    {
        UniversalRenderPipelineAsset asset = UsePipelineAsset();
        Plugin plugin = LoadAndScan();

        // A single change is applied after one frame.
        Entry<float>(plugin, "Rendering", "RenderScale").Value = 0.6f;
        EngineHost.Step();
        Assert.Equal(0.6f, asset.renderScale);
        Assert.Contains("[Config] Settings changed; optimizer re-applied live.", Log);

        Entry<bool>(plugin, "General", "Enabled").Value = false;
        Assert.Equal(1f, asset.renderScale);
    }

    [Fact]
    public void LiveConfigChanges_CoalescedToOneApplyPerHalfSecond()
    {
        UniversalRenderPipelineAsset asset = UsePipelineAsset();
        Plugin plugin = LoadAndScan();
        Entry<float>(plugin, "Rendering", "RenderScale").Value = 0.6f;
        EngineHost.Step();

        // Both changes fall within half a second of the previous apply, so at 0.4 s nothing new
        // has been applied; by 0.6 s a single re-apply takes both values, giving a log count of 2
        // rather than 3.
        Entry<float>(plugin, "Rendering", "RenderScale").Value = 0.7f;
        Entry<float>(plugin, "Rendering", "LodBias").Value = 1f;
        EngineHost.Run(0.4f);
        Assert.Equal(1, Count("re-applied live"));
        Assert.Equal(0.6f, asset.renderScale);

        EngineHost.Run(0.2f);
        Assert.Equal(2, Count("re-applied live"));
        Assert.Equal(0.7f, asset.renderScale);
        Assert.Equal(1f, QualitySettings.lodBias);
    }

    [Fact]
    public void QualitySettings_ReassertedEveryReapplyInterval()
    {
        LoadAndScan();
        QualitySettings.antiAliasing = 8;

        // An outside change survives 14.5 s and is undone by 15.5 s, so the quality settings are
        // set again somewhere in that window.
        EngineHost.Run(14.5f);
        Assert.Equal(8, QualitySettings.antiAliasing);
        EngineHost.Run(1f);
        Assert.Equal(0, QualitySettings.antiAliasing);
    }

    [Fact]
    public void QualitySnapshot_TakenOnceUntilRestore()
    {
        Plugin plugin = LoadAndScan();
        // This value is set while the mode is on, after the snapshot was taken, so the restore
        // below goes back to the earlier 4, not to 8.
        QualitySettings.antiAliasing = 8;
        Entry<float>(plugin, "Rendering", "LodBias").Value = 1f;
        EngineHost.Step();
        Assert.Equal(0, QualitySettings.antiAliasing);

        Entry<bool>(plugin, "General", "Enabled").Value = false;
        Assert.Equal(4, QualitySettings.antiAliasing);

        // Changed while off; turning the mode on takes a fresh snapshot with 2, and turning it off
        // restores 2.
        QualitySettings.antiAliasing = 2;
        Entry<bool>(plugin, "General", "Enabled").Value = true;
        Entry<bool>(plugin, "General", "Enabled").Value = false;
        Assert.Equal(2, QualitySettings.antiAliasing);
    }

    [Fact]
    public void Unload_RestoresEverythingAndRemovesTheHarmonyPatches()
    {
        UniversalRenderPipelineAsset asset = UsePipelineAsset();
        Light lamp = AddLight("Lamp", LightType.Point, 8f);
        Bloom bloom = AddVolume<Bloom>(Effect<Bloom>());
        Plugin plugin = LoadAndScan();
        Assert.True(Harmony.HasAnyPatches(Guid));

        // Destroying the component alone must restore quality settings, the pipeline asset, lights
        // and effects, and remove every patch under the id.
        Object.Destroy(plugin);

        Assert.Equal(4, QualitySettings.antiAliasing);
        Assert.Equal(1f, asset.renderScale);
        Assert.Equal(LightShadows.Soft, lamp.shadows);
        Assert.True(bloom.active);
        Assert.False(Harmony.HasAnyPatches(Guid));
    }
}
