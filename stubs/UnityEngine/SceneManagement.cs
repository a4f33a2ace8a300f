// A stand-in of the Unity engine for running the game here (not Unity itself): the one scene the
// game runs in.
using System;
using System.Linq;

namespace UnityEngine.SceneManagement
{
    public struct Scene
    {
        internal int handle;
        public string name => handle == 0 ? "" : SceneManager.activeName;
        public override bool Equals(object other) { return other is Scene s && s.handle == handle; }
        public override int GetHashCode() { return handle; }
    }

    public static class SceneManager
    {
        internal static string activeName = "Main";
        public static Scene GetActiveScene() { return new Scene { handle = 1 }; }
    }
}
