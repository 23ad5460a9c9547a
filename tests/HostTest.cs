using System;
using System.IO;
using BepInEx;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

// The engine stand-in is static, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Each test starts from a reset engine, an empty config folder and an empty log.</summary>
public abstract class HostTest : IDisposable
{
    private readonly TextWriter _console = Console.Out;
    private readonly StringWriter _log = new StringWriter();
    protected readonly string ConfigDir = Path.Combine(Path.GetTempPath(), "repo-tests-" + Guid.NewGuid().ToString("N"));

    protected HostTest()
    {
        EngineHost.Reset();
        Paths.ConfigPath = ConfigDir;
        Console.SetOut(_log);
    }

    protected string Log => _log.ToString();

    /// <summary>Adds the plug-in to a DontDestroyOnLoad GameObject, as the mod loader does.</summary>
    protected static T Load<T>() where T : BaseUnityPlugin
    {
        GameObject loader = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(loader);
        return loader.AddComponent<T>();
    }

    /// <summary>Saves a config file before the plug-in loads, as a user would edit it.</summary>
    protected void SaveConfig(string guid, string text)
    {
        Directory.CreateDirectory(ConfigDir);
        File.WriteAllText(Path.Combine(ConfigDir, guid + ".cfg"), text);
    }

    /// <summary>The entry as an in-game config menu reaches it.</summary>
    protected static ConfigEntry<T> Entry<T>(BaseUnityPlugin plugin, string section, string key) => plugin.Config.Bind(section, key, default(T));

    protected static Camera MainCamera(Vector3 position = default)
    {
        GameObject gameObject = new GameObject("Main Camera") { tag = "MainCamera" };
        gameObject.transform.position = position;
        return gameObject.AddComponent<Camera>();
    }

    protected static Light AddLight(string name, LightType type, float range, int layer = 0)
    {
        Light light = new GameObject(name) { layer = layer }.AddComponent<Light>();
        light.type = type;
        light.range = range;
        light.shadows = LightShadows.Soft;
        return light;
    }

    protected static ParticleSystem AddParticles(Vector3 position, int maxParticles = 1000)
    {
        GameObject gameObject = new GameObject("Particles");
        gameObject.transform.position = position;
        ParticleSystem system = gameObject.AddComponent<ParticleSystem>();
        ParticleSystem.MainModule main = system.main;
        main.maxParticles = maxParticles;
        ParticleSystem.CollisionModule collision = system.collision;
        collision.enabled = true;
        ParticleSystem.TriggerModule trigger = system.trigger;
        trigger.enabled = true;
        return system;
    }

    public void Dispose()
    {
        EngineHost.Reset();
        Console.SetOut(_console);
        if (Directory.Exists(ConfigDir))
        {
            Directory.Delete(ConfigDir, true);
        }
    }
}
