// Stand-in for the Unity engine's object model (UnityEngine.Object, GameObject, Component,
// MonoBehaviour, ScriptableObject, coroutines). It is not the engine: nothing is drawn. It keeps
// the live objects, finds them, sends their messages and runs coroutines from the frame loop in
// Engine.cs. Only the members that the plug-ins and their host call are here.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public class Object
    {
        internal static readonly List<Object> Live = new List<Object>();
        private static int _nextInstanceId;
        private readonly int _instanceId = ++_nextInstanceId;
        private string _name = "";
        internal bool destroyed;

        public Object()
        {
            Live.Add(this);
        }

        public virtual string name
        {
            get => _name;
            set => _name = value;
        }

        public int GetInstanceID() => _instanceId;

        // A destroyed object compares equal to null, as in the engine.
        private static bool IsNull(Object obj) => ReferenceEquals(obj, null) || obj.destroyed;

        public static bool operator ==(Object a, Object b) => IsNull(a) ? IsNull(b) : !IsNull(b) && ReferenceEquals(a, b);

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object obj) => !IsNull(obj);

        public override bool Equals(object other) => other is Object obj && this == obj;

        public override int GetHashCode() => _instanceId;

        /// <summary>
        /// Unlike Unity, which refuses with an error to destroy a Transform, this stub destroys any
        /// object it is given, a Transform included.
        /// </summary>
        public static void Destroy(Object obj) => Engine.Destroy(obj);

        public static void DontDestroyOnLoad(Object target)
        {
            GameObject gameObject = target as GameObject ?? ((Component)target).gameObject;
            gameObject.scene = SceneManager.DontDestroyOnLoadScene;
        }

        /// <summary>Finds live scene components; there are no inactive objects in the stand-in.</summary>
        public static Object[] FindObjectsByType(Type type, FindObjectsInactive findObjectsInactive, FindObjectsSortMode sortMode)
        {
            return Live.Where(obj => obj is Component && type.IsInstanceOfType(obj)).ToArray();
        }

        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            return FindObjectsByType(typeof(T), FindObjectsInactive.Exclude, sortMode).Cast<T>().ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            scene = SceneManager.GetActiveScene();
            transform = AddComponent<Transform>();
        }

        public int layer { get; set; }

        public string tag { get; set; } = "Untagged";

        public Scene scene { get; internal set; }

        public Transform transform { get; }

        /// <summary>Creates the component, then sends Awake and OnEnable to it.</summary>
        public T AddComponent<T>() where T : Component
        {
            T component = (T)Activator.CreateInstance(typeof(T), true);
            component.gameObject = this;
            components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                Engine.Send(behaviour, "Awake");
                Engine.Send(behaviour, "OnEnable");
                Engine.PendingStart.Add(behaviour);
            }
            return component;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public override string name
        {
            get => gameObject.name;
            set => gameObject.name = value;
        }
    }

    public sealed class Transform : Component
    {
        public Vector3 position { get; set; }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                Engine.Send(this, value ? "OnEnable" : "OnDisable");
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool started;

        /// <summary>Runs the routine at once, up to its first yield; the frame loop resumes it.</summary>
        public Coroutine StartCoroutine(IEnumerator routine)
        {
            Coroutine coroutine = new Coroutine(this, routine);
            Engine.Coroutines.Add(coroutine);
            Engine.Resume(coroutine);
            return coroutine;
        }

        public void StopCoroutine(Coroutine routine)
        {
            routine.stopped = true;
            Engine.Coroutines.Remove(routine);
        }
    }

    public sealed class Coroutine
    {
        internal readonly MonoBehaviour owner;
        internal readonly IEnumerator routine;
        internal bool stopped;
        internal int lastFrame;
        internal float resumeAt;

        internal Coroutine(MonoBehaviour owner, IEnumerator routine)
        {
            this.owner = owner;
            this.routine = routine;
        }
    }

    public sealed class WaitForSeconds
    {
        internal readonly float seconds;

        public WaitForSeconds(float seconds)
        {
            this.seconds = seconds;
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// No Awake or OnEnable is sent to the new instance here, while Unity's CreateInstance
        /// calls both.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}
