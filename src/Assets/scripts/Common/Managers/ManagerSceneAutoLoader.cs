/*
 * Before the first scene loads, loads "ManagerScene" in single mode unless a scene by that name
 * already exists, so the managers are present before any game scene.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

public class ManagerSceneAutoLoader
{
    private static string MANAGERSCENE = "ManagerScene";

    //シーンをロードする前に実行される
    [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
    //BeforeSceneLoadの時にやりたいこと
	private static void OnBeforeSceneLoad() {
        Scene scene = SceneManager.GetSceneByName(MANAGERSCENE);
        if (!scene.IsValid())
        {
            // 既に起動していた場合に最初からロードすると、
            // Destroyが正常に実行されないため
            SceneManager.LoadScene(MANAGERSCENE);
        }
    }
}
