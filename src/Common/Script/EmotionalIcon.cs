/*
 * Plays an emotion by firing the Animator trigger named by type after an optional delay, then
 * calls back once the fixed one-second duration has passed; all times are milliseconds divided by
 * 1000 for WaitForSeconds.
 */
using System.Collections;
using UnityEngine;

public class EmotionalIcon : MonoBehaviour {
    public delegate void CompleteDelegate();

    // エモーションのアニメーションの長さ（ミリ秒）
    private const float EMOTION_DURATION = 1000;

    /// <summary>
    /// delay（ミリ秒）待ってからエモーションを再生し、終わったら callback を呼ぶ
    /// </summary>
    public void PlayEmotion(string type, CompleteDelegate callback, float delay) {
        StartCoroutine(Play(type, callback, delay));
    }

    private IEnumerator Play(string type, CompleteDelegate callback, float delay) {
        if (delay > 0) {
            yield return new WaitForSeconds(delay/1000);
        }

        GetComponent<Animator>().SetTrigger(type);

        yield return new WaitForSeconds(EMOTION_DURATION/1000);

        if (callback != null) {
            callback();
        }
    }
}
