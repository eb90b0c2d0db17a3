// Stand-in for the Unity engine (not rebuilt here): UnityEngine.SceneManagement. Scenes are builders that the
// host registers (EngineHost.RegisterScene); loads and unloads take effect at the end of the frame.
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.SceneManagement {
    public enum LoadSceneMode {
        Single,
        Additive,
    }

    internal class SceneData {
        internal readonly string name;
        internal bool loaded;
        internal bool removed;

        internal SceneData(string name) {
            this.name = name;
        }
    }

    public struct Scene {
        internal SceneData data;

        internal Scene(SceneData data) {
            this.data = data;
        }

        public string name {
            get { return data?.name; }
        }

        public bool isLoaded {
            get { return data != null && data.loaded && !data.removed; }
        }

        public bool IsValid() {
            return data != null && !data.removed;
        }

        public GameObject[] GetRootGameObjects() {
            SceneData self = data;
            return EngineHost.objects.Where(o => o.scene == self && o.transform.parent == null).ToArray();
        }
    }

    /// <summary>
    /// Unlike Unity's AsyncOperation, this one has no members, so callers cannot poll progress or
    /// completion or attach a completed callback.
    /// </summary>
    public class AsyncOperation {
    }

    public static class SceneManager {
        public static int sceneCount {
            get { return EngineHost.scenes.Count; }
        }

        public static void LoadScene(string sceneName, LoadSceneMode mode = LoadSceneMode.Single) {
            if (!EngineHost.sceneBuilders.ContainsKey(sceneName)) {
                Debug.LogError("Scene '" + sceneName + "' couldn't be loaded because it has not been added to the build settings");
                return;
            }
            var scene = new SceneData(sceneName);
            EngineHost.scenes.Add(scene);
            EngineHost.QueueSceneOp(() => {
                if (mode == LoadSceneMode.Single) {
                    foreach (SceneData other in EngineHost.scenes.Where(s => s != scene).ToList()) {
                        EngineHost.UnloadScene(other);
                    }
                    EngineHost.activeScene = null;
                }
                EngineHost.BuildScene(scene);
            });
        }

        public static Scene GetSceneByName(string name) {
            return new Scene(EngineHost.scenes.FirstOrDefault(s => s.name == name));
        }

        public static Scene GetSceneAt(int index) {
            return new Scene(EngineHost.scenes[index]);
        }

        public static Scene GetActiveScene() {
            return new Scene(EngineHost.activeScene);
        }

        public static bool SetActiveScene(Scene scene) {
            if (!scene.isLoaded) {
                return false;
            }
            EngineHost.activeScene = scene.data;
            return true;
        }

        public static AsyncOperation UnloadSceneAsync(Scene scene) {
            SceneData data = scene.data;
            EngineHost.QueueSceneOp(() => {
                if (!data.removed) {
                    EngineHost.UnloadScene(data);
                }
            });
            return new AsyncOperation();
        }
    }
}
