// A stand-in of the Unity engine for running the game here (not Unity itself): the one scene the
// game runs in.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public struct Scene
    {
        internal int handle;
        public string name => handle == 0 ? "" : SceneManager.activeName;
        public string path => "Assets/Scenes/" + name + ".unity";
        public int buildIndex => handle == 0 ? -1 : 0;
        public bool isLoaded => handle != 0;
        public bool IsValid() { return handle != 0; }
        public int rootCount => PlayerLoop.GameObjects.Count(g => g.transform.parent == null);
        public GameObject[] GetRootGameObjects() { return PlayerLoop.GameObjects.Where(g => !g.destroyed && g.transform.parent == null).ToArray(); }
        public static bool operator ==(Scene a, Scene b) { return a.handle == b.handle; }
        public static bool operator !=(Scene a, Scene b) { return a.handle != b.handle; }
        public override bool Equals(object other) { return other is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        internal static string activeName = "Main";
        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() { return new Scene { handle = 1 }; }
        public static Scene GetSceneAt(int index) { return GetActiveScene(); }
        public static bool SetActiveScene(Scene scene) { return scene.IsValid(); }
        public static event Action<Scene, LoadSceneMode> sceneLoaded;
        public static event Action<Scene> sceneUnloaded;
        public static event Action<Scene, Scene> activeSceneChanged;
        /// <summary>Loading a scene here clears the objects of the running one (no scene files exist).</summary>
        public static void LoadScene(string sceneName) { LoadScene(sceneName, LoadSceneMode.Single); }
        public static void LoadScene(int sceneBuildIndex) { LoadScene(activeName, LoadSceneMode.Single); }
        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode == LoadSceneMode.Single)
            {
                sceneUnloaded?.Invoke(GetActiveScene());
                foreach (var go in PlayerLoop.GameObjects) if (!go.destroyed && go.transform.parent == null) Object.Destroy(go);
            }
            activeName = sceneName;
            sceneLoaded?.Invoke(GetActiveScene(), mode);
            activeSceneChanged?.Invoke(GetActiveScene(), GetActiveScene());
        }
        public static AsyncOperation LoadSceneAsync(string sceneName) { return LoadSceneAsync(sceneName, LoadSceneMode.Single); }
        public static AsyncOperation LoadSceneAsync(string sceneName, LoadSceneMode mode)
        {
            LoadScene(sceneName, mode);
            var op = new AsyncOperation(); op.Finish(); return op;
        }
    }
}
