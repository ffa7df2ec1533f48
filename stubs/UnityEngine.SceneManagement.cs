/*
 * Stand-in for Unity's scene management (UnityEngine.SceneManagement and the UnityAction delegate
 * of UnityEngine.Events). Every object is made in the one scene the stand-in starts with; a load
 * adds an empty scene beside it and raises sceneLoaded, as an additive load does.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0, T1>(T0 arg0, T1 arg1);
}

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode
    {
        Single,
        Additive
    }

    public struct Scene
    {
        internal int handle;

        public bool isLoaded => SceneManager.LoadedHandles.Contains(handle);

        public bool IsValid() => handle != 0;

        public GameObject[] GetRootGameObjects()
        {
            int own = handle;
            return Object.Live.OfType<GameObject>().Where(go => go.scene.handle == own && go.transform.parent == null).ToArray();
        }
    }

    public static class SceneManager
    {
        internal static readonly List<int> LoadedHandles = new List<int> { 1 };

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;

        public static Scene GetActiveScene() => new Scene { handle = 1 };

        public static void LoadScene(string sceneName, LoadSceneMode mode)
        {
            if (mode != LoadSceneMode.Additive)
                throw new NotSupportedException("The stand-in loads scenes additively only.");

            Scene scene = new Scene { handle = LoadedHandles.Max() + 1 };
            LoadedHandles.Add(scene.handle);
            sceneLoaded?.Invoke(scene, mode);
        }
    }
}
