/*
 * Tests for the RepoOptimizationMod plug-in check the fixed quality settings, time-step cap and
 * main-camera cull distances it applies at load and again on each scene load. Scene loads also
 * clear unused assets and cached objects. Ten seconds after a load the plug-in caches lights,
 * particle systems and skinned renderers, then works through them in per-frame slices: shadows
 * come off small point lights 50 at a time, and particle emission is switched by distance from the
 * camera.
 */
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;
using Plugin = RepoOptimizationMod.Plugin;

public class RepoOptimizationModTests : HostTest
{
    /// <summary>
    /// Nothing refers to instances of this empty asset, so it is expected to be destroyed by the
    /// scene load's unused-asset cleanup.
    /// </summary>
    private sealed class Asset : ScriptableObject
    {
    }

    /// <summary>Steps until the plug-in has cached the scene, ten seconds after the load.</summary>
    private void StepUntilCached()
    {
        // Polls the whole log once per frame and only returns once the marker has been logged.
        while (!Log.Contains("[Optimizer] Cached:"))
        {
            EngineHost.Step();
        }
    }

    [Fact]
    public void Load_AppliesGlobalSettingsTimeStepCapAndCameraDistances()
    {
        Camera camera = MainCamera();
        Load<Plugin>();

        Assert.Contains("[Info: RepoOptimizer by ixnozo_321] !!! [RepoOptimizer] Safe & No Audio Loaded !!!", Log);
        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.Equal(AnisotropicFiltering.Disable, QualitySettings.anisotropicFiltering);
        Assert.Equal(ShadowQuality.HardOnly, QualitySettings.shadows);
        Assert.Equal(1, QualitySettings.shadowCascades);
        Assert.Equal(15f, QualitySettings.shadowDistance);
        Assert.Equal(2, QualitySettings.pixelLightCount);
        Assert.Equal(1f, QualitySettings.lodBias);
        Assert.False(QualitySettings.softParticles || QualitySettings.softVegetation || QualitySettings.realtimeReflectionProbes || QualitySettings.streamingMipmapsActive);
        Assert.Equal(0, QualitySettings.particleRaycastBudget);
        Assert.Equal(0.1f, Time.maximumDeltaTime);
        Assert.Equal(150f, camera.farClipPlane);
        // Layer 7 keeps a cull distance of 0, the engine default of no per-layer cull, while every
        // layer from 8 up is culled at 60 m.
        Assert.Equal(0f, camera.layerCullDistances[7]);
        Assert.All(camera.layerCullDistances.Skip(8), distance => Assert.Equal(60f, distance));
        Assert.True(camera.layerCullSpherical);
    }

    [Fact]
    public void SceneLoad_ReappliesSettingsUnloadsUnusedAssetsAndClearsCaches()
    {
        MainCamera();
        AddLight("Lamp", LightType.Point, 20f);
        Load<Plugin>();
        StepUntilCached();
        // Created after the first scene is cached; Unity's == reports a destroyed object as null,
        // which the check below relies on.
        Asset unused = ScriptableObject.CreateInstance<Asset>();
        QualitySettings.antiAliasing = 8;

        SceneManager.LoadScene("Level 2");
        MainCamera();
        AddLight("Lamp A", LightType.Point, 20f);
        AddLight("Lamp B", LightType.Point, 20f);
        EngineHost.Step();

        Assert.Equal(0, QualitySettings.antiAliasing);
        Assert.True(unused == null);
        // The count is 2 lights, so only the lamps made in the new scene are cached, not the one
        // from the first scene.
        EngineHost.Run(10f);
        Assert.Contains("[Optimizer] Cached: 2 Lights, 0 Particles, 0 Skins.", Log);
    }

    [Fact]
    public void TenSecondsAfterLoad_CachesObjectsAndStopsOffscreenSkinUpdates()
    {
        MainCamera();
        AddLight("Lamp", LightType.Point, 20f);
        AddParticles(new Vector3(0f, 0f, 5f));
        SkinnedMeshRenderer skin = new GameObject("Body").AddComponent<SkinnedMeshRenderer>();
        skin.updateWhenOffscreen = true;
        Load<Plugin>();

        // Just before ten seconds nothing is cached and the skinned renderer is untouched; 0.2 s
        // later caching has run and offscreen updates are off.
        EngineHost.Run(9.9f);
        Assert.DoesNotContain("Cached", Log);
        Assert.True(skin.updateWhenOffscreen);

        EngineHost.Run(0.2f);
        Assert.Contains("[Optimizer] Cached: 1 Lights, 1 Particles, 1 Skins.", Log);
        Assert.False(skin.updateWhenOffscreen);
    }

    [Fact]
    public void SceneWithoutLights_IsCachedOnce()
    {
        MainCamera();
        AddParticles(new Vector3(0f, 0f, 5f));
        Load<Plugin>();

        StepUntilCached();
        // Three more frames still show a single marker, so a scene with no lights is not cached
        // again.
        EngineHost.Step(3);

        Assert.Single(Log.Split('\n'), line => line.Contains("[Optimizer] Cached:"));
    }

    [Fact]
    public void LightSlice_RemovesShadowsOnlyFromSmallPointLightsOffTheUiLayer()
    {
        MainCamera();
        // The range limit is strict: 14.9 loses its shadows while exactly 15 keeps them; spot
        // lights and lights on layer 5 are skipped.
        Light small = AddLight("Small", LightType.Point, 14.9f);
        Light bound = AddLight("Bound", LightType.Point, 15f);
        Light spot = AddLight("Spot", LightType.Spot, 5f);
        Light ui = AddLight("UI", LightType.Point, 5f, layer: 5);
        Load<Plugin>();

        StepUntilCached();

        Assert.Equal(LightShadows.None, small.shadows);
        Assert.Equal(LightShadows.Soft, bound.shadows);
        Assert.Equal(LightShadows.Soft, spot.shadows);
        Assert.Equal(LightShadows.Soft, ui.shadows);
    }

    [Fact]
    public void LightSlice_Takes50LightsAFrame()
    {
        MainCamera();
        Light[] lights = Enumerable.Range(0, 120).Select(i => AddLight("Lamp " + i, LightType.Point, 5f)).ToArray();
        Load<Plugin>();

        StepUntilCached();
        // With 120 lights, the first slice handles 50, the next 100 in total, and the third the
        // last 20.
        Assert.Equal(50, lights.Count(light => light.shadows == LightShadows.None));
        EngineHost.Step();
        Assert.Equal(100, lights.Count(light => light.shadows == LightShadows.None));
        EngineHost.Step();
        Assert.Equal(120, lights.Count(light => light.shadows == LightShadows.None));
    }

    [Fact]
    public void ParticleSlice_StopsEmissionBeyond40MetresAndRestartsItWithin()
    {
        Camera camera = MainCamera();
        // With the camera at the origin, the emitter at exactly 40 m keeps emitting while the one
        // at 40.1 m stops; an emitter already disabled before load stays off even though it is in
        // range.
        ParticleSystem near = AddParticles(new Vector3(0f, 0f, 39.9f));
        ParticleSystem edge = AddParticles(new Vector3(40f, 0f, 0f));
        ParticleSystem far = AddParticles(new Vector3(0f, 0f, 40.1f));
        ParticleSystem off = AddParticles(new Vector3(0f, 0f, 1f));
        ParticleSystem.EmissionModule emission = off.emission;
        emission.enabled = false;
        Load<Plugin>();

        StepUntilCached();
        Assert.False(off.emission.enabled);
        Assert.True(near.emission.enabled);
        Assert.True(edge.emission.enabled);
        Assert.False(far.emission.enabled);

        // Moving the camera to z = 80 puts the near emitter 40.1 m away and the far one 39.9 m
        // away, so one slice swaps their emission.
        camera.transform.position = new Vector3(0f, 0f, 80f);
        EngineHost.Step();
        Assert.False(near.emission.enabled);
        Assert.True(far.emission.enabled);
    }

    [Fact]
    public void Unload_UnsubscribesFromSceneLoads()
    {
        Plugin plugin = Load<Plugin>();
        EngineHost.Step();

        // After the component is destroyed, a scene load must leave the outside value of 8
        // untouched.
        Object.Destroy(plugin);
        QualitySettings.antiAliasing = 8;
        SceneManager.LoadScene("Level 2");
        EngineHost.Step();

        Assert.Equal(8, QualitySettings.antiAliasing);
    }
}
