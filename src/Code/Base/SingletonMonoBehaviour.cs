/*
 * Gives subclass T a static Instance that finds a T with FindObjectOfType, caches it, and logs an
 * error and returns null when none exists; Awake keeps the T that lookup returned and removes each
 * other T that wakes.
 */
using UnityEngine;

/// <summary>
/// シングルトンな MonoBehaviour の基底クラス
/// </summary>
public class SingletonMonoBehaviour<T> : MonoBehaviour where T : MonoBehaviour {

    private static T instance;

    /// <summary>
    /// 読み込まれているシーンから T のインスタンスを探して返す
    /// </summary>
    public static T Instance {
        get {
            // 破棄されたインスタンスも null として扱われるので、探し直す
            if (instance == null) {
                instance = (T)FindObjectOfType(typeof(T));

                if (instance == null) {
                    Debug.LogError(typeof(T) + " をアタッチしているGameObjectはありません");
                }
            }

            return instance;
        }
    }

    /// <summary>
    /// 最初のインスタンスだけを残し、シーンを切り替えても破棄されないようにする
    /// </summary>
    protected virtual void Awake() {
        // 既に別のインスタンスがある場合は自分を破棄する
        if (this != Instance) {
            // Removes only the extra component; its GameObject stays.
            Destroy(this);
            return;
        }

        DontDestroyOnLoad(this.gameObject);
    }
}
