// Stand-in for the Unity engine's scene manager. A scene is only a name that objects belong to;
// loading one destroys the objects that were not kept with DontDestroyOnLoad.
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        private readonly int _handle;

        internal Scene(string name, int handle)
        {
            this.name = name;
            _handle = handle;
        }

        public string name { get; }

        public bool IsValid() => _handle != 0;
    }

    public static class SceneManager
    {
        internal static readonly Scene DontDestroyOnLoadScene = new Scene("DontDestroyOnLoad", -1);
        private static Scene _activeScene;
        private static Scene? _pendingLoaded;
        private static int _loadedScenes;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        static SceneManager() => Reset();

        internal static void Reset()
        {
            sceneLoaded = null;
            _pendingLoaded = null;
            _loadedScenes = 0;
            _activeScene = new Scene("Main", ++_loadedScenes);
        }

        internal static Scene GetActiveScene() => _activeScene;

        /// <summary>
        /// Replaces the active scene at once; objects created after the call belong to the new
        /// scene. sceneLoaded is raised at the start of the next frame.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (GameObject gameObject in Object.Live.OfType<GameObject>().Where(go => go.scene.name != DontDestroyOnLoadScene.name).ToArray())
            {
                Object.Destroy(gameObject);
            }
            _activeScene = new Scene(sceneName, ++_loadedScenes);
            _pendingLoaded = _activeScene;
        }

        internal static void RaisePendingSceneLoaded()
        {
            if (_pendingLoaded is Scene scene)
            {
                _pendingLoaded = null;
                sceneLoaded?.Invoke(scene, LoadSceneMode.Single);
            }
        }
    }
}
