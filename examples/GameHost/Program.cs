// The start: the host's part, that is the game and its mod loader, for the two plug-ins. It
// builds a small level in the engine stand-in, adds the plug-ins named on the command line to a
// DontDestroyOnLoad GameObject as the mod loader does, plays the steps below and prints, after
// each, what a player would see.
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;
using PostProcessing = UnityEngine.Rendering.PostProcessing;

string[] plugins = { "REPOOptimizer", "RepoOptimizationMod" };
// Every argument must be one of the two plug-in names. An unknown name, or no argument at all,
// prints the usage and exits with code 2. A name given twice passes this check and is collapsed in
// the loop below.
if (args.Length == 0 || args.Except(plugins).Any())
{
    Console.Error.WriteLine("usage: GameHost REPOOptimizer|RepoOptimizationMod [the other one]");
    return 2;
}

// The asset is kept in a local as well as set as the pipeline, so Report can print its render
// scale and MSAA count after a plug-in has changed them.
UniversalRenderPipelineAsset pipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
QualitySettings.renderPipeline = pipeline;
BuildFirstLevel();
Report("level built");

GameObject loader = new GameObject("BepInEx_Manager");
// Keeps the loader alive across the SceneManager.LoadScene call further down, so the plug-ins are
// still present for the second level.
UnityEngine.Object.DontDestroyOnLoad(loader);
// Distinct stops a repeated name from adding a second component of the same plug-in. Any name
// other than REPOOptimizer reaches the else branch, which the check above limits to
// RepoOptimizationMod.
foreach (string plugin in args.Distinct())
{
    if (plugin == "REPOOptimizer")
    {
        loader.AddComponent<REPOOptimizer.Plugin>();
    }
    else
    {
        loader.AddComponent<RepoOptimizationMod.Plugin>();
    }
}

EngineHost.Run(12f);
Report("plug-ins loaded, 12 s played");
EngineHost.Press(KeyCode.F8);
EngineHost.Run(1f);
Report("F8 pressed, 1 s played");
EngineHost.Press(KeyCode.F8);
EngineHost.Run(1f);
Report("F8 pressed again, 1 s played");
// The second level's objects are built after the load call, so they are new objects that no
// earlier pass has seen.
SceneManager.LoadScene("Level 2");
BuildSecondLevel();
EngineHost.Run(12f);
Report("second level loaded, 12 s played");
// Report follows with no Run in between, so its line shows the scene right after the destroy call.
UnityEngine.Object.Destroy(loader);
Report("plug-ins destroyed");
return 0;

void Report(string step)
{
    Light[] lights = UnityEngine.Object.FindObjectsByType<Light>(FindObjectsSortMode.None);
    ParticleSystem[] particles = UnityEngine.Object.FindObjectsByType<ParticleSystem>(FindObjectsSortMode.None);
    // Gathers the active flag of every effect in every URP Volume profile and every
    // post-processing v2 profile into one array, so the printed count covers both systems. The
    // first level adds three and two effects.
    bool[] effects = UnityEngine.Object.FindObjectsByType<Volume>(FindObjectsSortMode.None).SelectMany(volume => volume.profile.components.Select(effect => effect.active))
        .Concat(UnityEngine.Object.FindObjectsByType<PostProcessing.PostProcessVolume>(FindObjectsSortMode.None).SelectMany(volume => volume.profile.settings.Select(effect => effect.active)))
        .ToArray();
    // Camera.main finds the camera tagged MainCamera. The null-conditional prints empty far clip
    // and HDR values when there is none.
    Camera camera = Camera.main;
    // A system counts as capped when its maxParticles is under 1000, Unity's default, which
    // AddParticles leaves unchanged.
    Console.WriteLine($"[Host] {step}: AA={QualitySettings.antiAliasing} aniso={QualitySettings.anisotropicFiltering} mip={QualitySettings.globalTextureMipmapLimit}"
        + $" LOD bias={QualitySettings.lodBias} shadows={QualitySettings.shadows}/{QualitySettings.shadowDistance}m/{QualitySettings.shadowCascades} cascades"
        + $" scale={pipeline.renderScale} MSAA={pipeline.msaaSampleCount} far clip={camera?.farClipPlane} HDR={camera?.allowHDR}"
        + $" | lights casting shadows {lights.Count(light => light.shadows != LightShadows.None)}/{lights.Length}, vertex-lit {lights.Count(light => light.renderMode == LightRenderMode.ForceVertex)}"
        + $" | particle systems emitting {particles.Count(system => system.emission.enabled)}/{particles.Length}, capped {particles.Count(system => system.main.maxParticles < 1000)}"
        + $" | effects on {effects.Count(active => active)}/{effects.Length}");
}

void BuildFirstLevel()
{
    // The MainCamera tag is what lets Camera.main in Report find this camera. Each level builds
    // its own.
    GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
    cameraObject.AddComponent<Camera>();
    AddLight("Sun", LightType.Directional, 0f, LightShadows.Soft, LightRenderMode.Auto);
    AddLight("Ceiling Lamp", LightType.Point, 8f, LightShadows.Soft, LightRenderMode.Auto);
    AddLight("Hall Light", LightType.Point, 20f, LightShadows.Hard, LightRenderMode.Auto);
    AddLight("Desk Lamp", LightType.Spot, 10f, LightShadows.Soft, LightRenderMode.Auto);
    // The only light that starts at ForcePixel rather than Auto, with a name a flashlight check
    // can match, so its render mode after a pass shows whether a plug-in sets it apart.
    AddLight("PlayerFlashlight", LightType.Spot, 25f, LightShadows.Soft, LightRenderMode.ForcePixel);
    // Placed 5 and 50 units along z, one near and one far from the origin, where the camera stays
    // because it is never moved.
    AddParticles("Dust", new Vector3(0f, 1f, 5f));
    AddParticles("Far Steam", new Vector3(0f, 0f, 50f));
    new GameObject("Player Body").AddComponent<SkinnedMeshRenderer>().updateWhenOffscreen = true;

    Volume volume = new GameObject("Global Volume").AddComponent<Volume>();
    // The volume is enabled only after its profile is filled, so anything that reacts to the
    // enable sees all three effects. The post-process volume below follows the same order.
    volume.enabled = false;
    volume.profile = ScriptableObject.CreateInstance<VolumeProfile>();
    volume.profile.components.AddRange(new VolumeComponent[] { ScriptableObject.CreateInstance<Bloom>(), ScriptableObject.CreateInstance<Vignette>(), ScriptableObject.CreateInstance<Tonemapping>() });
    volume.enabled = true;

    PostProcessing.PostProcessVolume ppVolume = new GameObject("Post Process Volume").AddComponent<PostProcessing.PostProcessVolume>();
    ppVolume.enabled = false;
    ppVolume.profile = ScriptableObject.CreateInstance<PostProcessing.PostProcessProfile>();
    ppVolume.profile.settings.AddRange(new PostProcessing.PostProcessEffectSettings[] { ScriptableObject.CreateInstance<PostProcessing.Bloom>(), ScriptableObject.CreateInstance<PostProcessing.ColorGrading>() });
    ppVolume.enabled = true;
}

void BuildSecondLevel()
{
    GameObject cameraObject = new GameObject("Main Camera") { tag = "MainCamera" };
    cameraObject.AddComponent<Camera>();
    AddLight("Lab Lamp", LightType.Point, 6f, LightShadows.Soft, LightRenderMode.Auto);
    AddLight("Lab Spot", LightType.Spot, 12f, LightShadows.Hard, LightRenderMode.Auto);
    AddLight("Alarm Light", LightType.Point, 30f, LightShadows.Soft, LightRenderMode.Auto);
    AddParticles("Sparks", new Vector3(2f, 0f, 3f));
    AddParticles("Distant Smoke", new Vector3(0f, 0f, 60f));
}

static void AddLight(string name, LightType type, float range, LightShadows shadows, LightRenderMode renderMode)
{
    Light light = new GameObject(name).AddComponent<Light>();
    light.type = type;
    light.range = range;
    light.shadows = shadows;
    light.renderMode = renderMode;
}

static void AddParticles(string name, Vector3 position)
{
    GameObject gameObject = new GameObject(name);
    gameObject.transform.position = position;
    ParticleSystem system = gameObject.AddComponent<ParticleSystem>();
    ParticleSystem.CollisionModule collision = system.collision;
    collision.enabled = true;
    ParticleSystem.TriggerModule trigger = system.trigger;
    trigger.enabled = true;
}
