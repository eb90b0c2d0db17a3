// Stand-in for the iTween script asset (not rebuilt here): only ValueTo, Hash and Stop, as the game calls them.
using System;
using System.Collections;
using UnityEngine;

public class iTween : MonoBehaviour {
    public enum EaseType {
        linear,
        easeInOutSine,
        easeOutSine,
        easeOutCubic,
        easeOutExpo,
    }

    private float from;
    private float to;
    private float time;
    private float delay;
    private EaseType easeType = EaseType.easeOutExpo; // iTween's default
    private string onUpdate;
    private GameObject onUpdateTarget;
    private string onComplete;
    private GameObject onCompleteTarget;
    private float runningTime;
    private bool stopped;

    // Time.deltaTime の足し算の誤差で 1 フレーム遅れないように
    private const float Epsilon = 0.00001f;

    public static Hashtable Hash(params object[] args) {
        if (args.Length % 2 != 0) {
            Debug.LogError("Tween Error: Hash requires an even number of arguments!");
            return null;
        }
        Hashtable hashTable = new Hashtable(args.Length / 2);
        for (int i = 0; i < args.Length; i += 2) {
            hashTable.Add(args[i], args[i + 1]);
        }
        return hashTable;
    }

    public static void ValueTo(GameObject target, Hashtable args) {
        Hashtable a = new Hashtable();
        foreach (DictionaryEntry entry in args) {
            a[entry.Key.ToString().ToLowerInvariant()] = entry.Value;
        }

        iTween tween = target.AddComponent<iTween>();
        // Only numeric from and to work here; iTween also tweens Vector3, Color and Rect values,
        // which make Convert.ToSingle throw.
        tween.from = Convert.ToSingle(a["from"]);
        tween.to = Convert.ToSingle(a["to"]);
        tween.time = a.ContainsKey("time") ? Convert.ToSingle(a["time"]) : 1.0f;
        tween.delay = a.ContainsKey("delay") ? Convert.ToSingle(a["delay"]) : 0.0f;
        if (a["easetype"] is EaseType) {
            tween.easeType = (EaseType)a["easetype"];
        }
        // Other keys such as looptype, onstart or speed are ignored here, although iTween honours
        // them.
        tween.onUpdate = a["onupdate"] as string;
        tween.onUpdateTarget = a.ContainsKey("onupdatetarget") ? (GameObject)a["onupdatetarget"] : target;
        tween.onComplete = a["oncomplete"] as string;
        tween.onCompleteTarget = a.ContainsKey("oncompletetarget") ? (GameObject)a["oncompletetarget"] : target;
    }

    public static void Stop(GameObject target) {
        foreach (iTween tween in target.GetComponents<iTween>()) {
            tween.stopped = true;
            Destroy(tween);
        }
    }

    void Update() {
        if (stopped) {
            return;
        }
        if (delay > Epsilon) {
            delay -= Time.deltaTime;
            return;
        }

        runningTime += Time.deltaTime;
        if (runningTime + Epsilon < time) {
            Send(onUpdateTarget, onUpdate, Ease(from, to, runningTime / time), true);
            return;
        }

        // 終了: 最後の値を送り、自分を消してから oncomplete
        stopped = true;
        Send(onUpdateTarget, onUpdate, to, true);
        Destroy(this);
        Send(onCompleteTarget, onComplete, null, false);
    }

    private static void Send(GameObject target, string method, object value, bool withValue) {
        if (string.IsNullOrEmpty(method) || !target) {
            return;
        }
        if (withValue) {
            target.SendMessage(method, value);
        } else {
            target.SendMessage(method);
        }
    }

    private float Ease(float start, float end, float value) {
        end -= start;
        switch (easeType) {
            case EaseType.easeInOutSine:
                return -end * 0.5f * (MathF.Cos(MathF.PI * value) - 1) + start;
            case EaseType.easeOutSine:
                return end * MathF.Sin(value * (MathF.PI * 0.5f)) + start;
            case EaseType.easeOutCubic:
                value--;
                return end * (value * value * value + 1) + start;
            case EaseType.easeOutExpo:
                return end * (-MathF.Pow(2, -10 * value) + 1) + start;
            default:
                return end * value + start;
        }
    }
}
