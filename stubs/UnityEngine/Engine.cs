// Stand-in for Unity's player loop, Time, Screen, Debug, Resources, scenes and the rendering enums (not the real ones): the loader drives frames through StandInEngine.
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    // The engine loop the loader drives (seam 1 of the team spec).
    public static class StandInEngine
    {
        public static event Action<string> GuiLabel;
        public static event Action<Scene> SceneLoaded;

        public static void Reset()
        {
            Object.ForgetAll();
            Coroutine.Running.Clear();
            SceneManager.ResetScenes();
            Time.ResetTime();
            Keyboard.ResetKeys();
            Physics.ResetPhysics();
            AI.NavMesh.ResetNavMesh();
            Shader.ResetShaders();
            Primitives.ResetCache();
            RenderSettings.ResetSettings();
            QualitySettings.ResetSettings();
            GUI.ResetGui();
            Random.InitState(12345);
        }

        public static void BeginFrame(float dt) { Time.Advance(dt); Keyboard.BeginFrame(); }
        public static void RunUpdates() { MonoBehaviour.RunPhase(0); Coroutine.StepAll(); }
        public static void RunFixedUpdates() => MonoBehaviour.RunPhase(1);
        public static void RunLateUpdates() => MonoBehaviour.RunPhase(2);
        public static void EndFrame() { Object.FlushDestroyed(); Keyboard.EndFrame(); }
        public static void PressKey(string name) => Keyboard.Press(name);

        // Extra hook: a prefab-like asset GameObject (outside every scene: no Awake/Update, not found by
        // FindObjectsOfType, kept across scene loads); Instantiate gives a live copy in the active scene.
        public static GameObject CreateAsset(string name)
        {
            var go = new GameObject(name);
            go._sceneHandle = SceneManager.AssetHandle;
            return go;
        }

        internal static void RaiseGuiLabel(string text) => GuiLabel?.Invoke(text);
        internal static void RaiseSceneLoaded(Scene s) => SceneLoaded?.Invoke(s);
    }

    public static class Time
    {
        public static float deltaTime { get; private set; }
        public static float time { get; private set; }
        public static float unscaledTime { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static float timeScale { get; set; } = 1f;
        public static int frameCount { get; private set; }

        internal static void Advance(float dt)
        {
            deltaTime = dt * timeScale;
            time += deltaTime;
            unscaledTime += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }

        internal static void ResetTime()
        {
            deltaTime = time = unscaledTime = realtimeSinceStartup = 0f;
            frameCount = 0;
            timeScale = 1f;
            fixedDeltaTime = 0.02f;
        }
    }

    public static class Screen
    {
        /// <summary>
        /// Always 1920 by 1080 in this stub; Unity reports the size of the actual window or
        /// display.
        /// </summary>
        public static int width => 1920;
        public static int height => 1080;
    }

    public static class Debug
    {
        // Exceptions thrown by Update and coroutines, printed to stderr.
        public static void LogException(Exception ex) => Console.Error.WriteLine("[Exception] " + ex);
    }

    public static class Resources
    {
        // Every live object of the type: inactive ones and assets too.
        public static Il2CppArrayBase<T> FindObjectsOfTypeAll<T>() where T : Object
            => new Il2CppReferenceArray<T>(Object._all.OfType<T>().Where(o => !o._destroyed).ToArray());
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only runs the constructor; Unity's CreateInstance also calls the new object's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }
}

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        private readonly int _handle;
        internal Scene(int handle) { _handle = handle; }

        public int handle => _handle;
        private SceneManager.SceneData Data => SceneManager.Find(_handle);
        public string name => Data?.Name;
        public int buildIndex => Data?.BuildIndex ?? -1;
        public bool isLoaded => Data != null && Data.Loaded;

        internal IEnumerable<GameObject> Roots()
        {
            int h = _handle;
            return Object._all.OfType<GameObject>().Where(g => !g._destroyed && g.transform.parent == null && g._sceneHandle == h);
        }
        public Il2CppReferenceArray<GameObject> GetRootGameObjects() => new Il2CppReferenceArray<GameObject>(Roots().ToArray());

        public override string ToString() => name ?? "(invalid scene)";
    }

    public static class SceneManager
    {
        internal sealed class SceneData { public int Handle; public string Name; public bool Loaded; public int BuildIndex = -1; }

        internal const int DontDestroyHandle = 1;
        internal const int AssetHandle = -1;
        private static readonly Dictionary<int, SceneData> _scenes = new Dictionary<int, SceneData>();
        private static readonly List<SceneData> _loaded = new List<SceneData>(); // in load order, not DontDestroyOnLoad
        private static int _nextHandle = 2;
        private static SceneData _active;


        static SceneManager() { ResetScenes(); }

        internal static void ResetScenes()
        {
            _scenes.Clear();
            _loaded.Clear();
            _active = null;
            _scenes[DontDestroyHandle] = new SceneData { Handle = DontDestroyHandle, Name = "DontDestroyOnLoad", Loaded = true };
        }

        internal static SceneData Find(int handle) => _scenes.TryGetValue(handle, out SceneData d) ? d : null;

        // The active scene for a new object; an "Untitled" scene is made when none is loaded yet.
        internal static int HandleForNewObject()
        {
            if (_active == null) SetActive(NewScene("Untitled"));
            return _active.Handle;
        }

        private static SceneData NewScene(string name)
        {
            // BuildIndex is the count of scenes already loaded. LoadScene unloads every scene
            // first, so a scene it loads always gets 0; Unity takes the index from the build
            // settings.
            var d = new SceneData { Handle = _nextHandle++, Name = name, Loaded = true, BuildIndex = _loaded.Count };
            _scenes[d.Handle] = d;
            _loaded.Add(d);
            return d;
        }

        private static void SetActive(SceneData d) => _active = d;

        public static int sceneCount => _loaded.Count;
        public static Scene GetSceneAt(int index) => new Scene(_loaded[index].Handle);
        public static Scene GetActiveScene() => new Scene(_active?.Handle ?? 0);

        /// <summary>
        /// Loads at once, in the same call, making an empty scene of that name with no
        /// build-settings check; Unity finishes the load in the next frame and logs an error for a
        /// scene not in the build.
        /// </summary>
        public static void LoadScene(string sceneName)
        {
            foreach (SceneData d in _loaded.ToList()) Unload(d);
            SceneData s = NewScene(sceneName);
            SetActive(s);
            var scene = new Scene(s.Handle);
            StandInEngine.RaiseSceneLoaded(scene);
        }


        private static void Unload(SceneData d)
        {
            var scene = new Scene(d.Handle);
            foreach (GameObject go in scene.Roots().ToList()) go.DestroyNow();
            d.Loaded = false;
            _loaded.Remove(d);
            if (_active == d) _active = _loaded.LastOrDefault();
        }

        public static void MoveGameObjectToScene(GameObject go, Scene scene)
        {
            SceneData d = Find(scene.handle);
            if (Object.IsNull(go) || d == null || !d.Loaded || go.transform.parent != null) return;
            go._sceneHandle = d.Handle;
        }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On }
    public enum AmbientMode { Skybox = 0, Flat = 3 }
}
