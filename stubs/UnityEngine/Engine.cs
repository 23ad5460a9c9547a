// Stand-in for the Unity engine's player loop and input state. Engine runs frames as the engine
// does: Starts, then Updates, then coroutines. EngineHost is the host's side only: the example
// and the tests step frames, press keys and reset everything through it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class Engine
    {
        internal static readonly List<MonoBehaviour> PendingStart = new List<MonoBehaviour>();
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();
        internal static readonly HashSet<KeyCode> HeldKeys = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> KeysDownThisFrame = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> KeysGoingDown = new HashSet<KeyCode>();
        internal static readonly HashSet<KeyCode> KeysToRelease = new HashSet<KeyCode>();
        internal static bool LegacyInputEnabled = true;
        internal static int Frame;

        /// <summary>Calls the named message method, whatever its access, when the object has one.</summary>
        internal static object Send(Object target, string message)
        {
            for (Type type = target.GetType(); type != typeof(MonoBehaviour) && type != null; type = type.BaseType)
            {
                MethodInfo method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                if (method != null)
                {
                    try
                    {
                        return method.Invoke(target, null);
                    }
                    catch (TargetInvocationException ex)
                    {
                        // The engine logs an exception thrown by a message and goes on with the frame.
                        Console.WriteLine("[Engine] " + type.Name + "." + message + " threw " + ex.InnerException);
                    }
                    return null;
                }
            }
            return null;
        }

        internal static void Resume(Coroutine coroutine)
        {
            coroutine.lastFrame = Frame;
            bool running;
            try
            {
                running = coroutine.routine.MoveNext();
            }
            catch (Exception ex)
            {
                Console.WriteLine("[Engine] Coroutine threw " + ex);
                running = false;
            }
            if (!running)
            {
                coroutine.owner.StopCoroutine(coroutine);
                return;
            }
            // Every yielded value other than WaitForSeconds resumes on the next frame here; Unity
            // makes a yielded Coroutine or IEnumerator wait until that routine finishes.
            coroutine.resumeAt = coroutine.routine.Current is WaitForSeconds wait ? Time.realtimeSinceStartup + wait.seconds : 0f;
        }

        /// <summary>
        /// Destruction happens at once here and sends only OnDestroy; Unity delays it until after
        /// the current Update loop and sends OnDisable before OnDestroy to an enabled behaviour.
        /// </summary>
        internal static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject gameObject)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    Destroy(component);
                }
            }
            else if (obj is MonoBehaviour behaviour)
            {
                Send(behaviour, "OnDestroy");
                foreach (Coroutine coroutine in Coroutines.Where(c => c.owner == behaviour).ToArray())
                {
                    behaviour.StopCoroutine(coroutine);
                }
            }
            obj.destroyed = true;
            Object.Live.Remove(obj);
        }

        internal static void RunFrame(float deltaTime)
        {
            Frame++;
            Time.deltaTime = Math.Min(deltaTime, Time.maximumDeltaTime);
            Time.realtimeSinceStartup += Time.deltaTime;
            KeysDownThisFrame.UnionWith(KeysGoingDown);
            KeysGoingDown.Clear();
            SceneManager.RaisePendingSceneLoaded();
            // Start is sent here whether or not the behaviour is enabled; Unity calls Start only
            // once the script is enabled.
            foreach (MonoBehaviour behaviour in PendingStart.ToArray())
            {
                PendingStart.Remove(behaviour);
                if (behaviour == null)
                {
                    continue;
                }
                behaviour.started = true;
                if (Send(behaviour, "Start") is IEnumerator routine)
                {
                    behaviour.StartCoroutine(routine);
                }
            }
            foreach (MonoBehaviour behaviour in Object.Live.OfType<MonoBehaviour>().ToArray())
            {
                if (behaviour != null && behaviour.started && behaviour.enabled)
                {
                    Send(behaviour, "Update");
                }
            }
            foreach (Coroutine coroutine in Coroutines.ToArray())
            {
                if (!coroutine.stopped && coroutine.lastFrame < Frame && Time.realtimeSinceStartup >= coroutine.resumeAt)
                {
                    Resume(coroutine);
                }
            }
            KeysDownThisFrame.Clear();
            HeldKeys.ExceptWith(KeysToRelease);
            KeysToRelease.Clear();
        }
    }

    /// <summary>The host's part: the game loop, the keyboard and a clean start between runs.</summary>
    public static class EngineHost
    {
        public const float FrameSeconds = 1f / 60f;

        public static void Step(int frames = 1)
        {
            for (int i = 0; i < frames; i++)
            {
                Engine.RunFrame(FrameSeconds);
            }
        }

        public static void Run(float seconds) => Step((int)Math.Ceiling(seconds / FrameSeconds));

        /// <summary>Presses the key for the next frame only.</summary>
        public static void Press(KeyCode key)
        {
            Hold(key);
            Engine.KeysToRelease.Add(key);
        }

        public static void Hold(KeyCode key)
        {
            if (Engine.HeldKeys.Add(key))
            {
                Engine.KeysGoingDown.Add(key);
            }
        }

        public static void Release(KeyCode key) => Engine.HeldKeys.Remove(key);

        /// <summary>Off: the game uses only the Input System, and UnityEngine.Input throws.</summary>
        public static bool LegacyInputEnabled
        {
            set => Engine.LegacyInputEnabled = value;
        }

        /// <summary>Destroys every object and puts the engine back as it starts.</summary>
        public static void Reset()
        {
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().ToArray())
            {
                Engine.Destroy(gameObject);
            }
            Object.Live.Clear();
            Engine.PendingStart.Clear();
            Engine.Coroutines.Clear();
            Engine.HeldKeys.Clear();
            Engine.KeysGoingDown.Clear();
            Engine.KeysToRelease.Clear();
            Engine.LegacyInputEnabled = true;
            SceneManager.Reset();
            QualitySettings.Reset();
            Time.maximumDeltaTime = Time.DefaultMaximumDeltaTime;
            Time.realtimeSinceStartup = 0f;
            Application.StackTraceLogTypes.Clear();
            Scripting.GarbageCollector.GCMode = Scripting.GarbageCollector.Mode.Enabled;
        }
    }
}
