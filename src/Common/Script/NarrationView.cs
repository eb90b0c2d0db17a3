/*
 * Drives the narration box's Animator: effects are bool parameters switched as a set, the fade
 * length sets Animator.speed, and Show and Hide fire triggers only on a real change.
 */
using UnityEngine;
using UnityEngine.UI;

public class NarrationView : MonoBehaviour {
    private bool isShown;
    private string[] effects = new string[0];

    // effect="fade_in center" のように指定された演出を Animator の bool で切り替える
    public void SetEffect(string[] effects) {
        Animator animator = GetComponent<Animator>();
        foreach (string effect in this.effects) {
            if (effect != "") {
                animator.SetBool(effect, false);
            }
        }
        foreach (string effect in effects) {
            if (effect != "") {
                animator.SetBool(effect, true);
            }
        }

        // Keeping the array lets the next call turn off exactly these: {"fade_in","center"} then
        // {"left"} leaves only left on.
        this.effects = effects;
    }

    public void SetText(string text) {
        transform.Find("Text").GetComponent<Text>().text = text;
    }

    // フェードの長さ（ミリ秒）
    public void SetFadeDuration(float duration) {
        if (duration <= 0) {
            duration = 1;
        }

        // 500 ms gives speed 2 and 2000 ms gives 0.5; zero or less becomes 1 ms, which avoids
        // division by zero.
        GetComponent<Animator>().speed = 1000f/duration;
    }

    // 非表示から表示に切り替わったときに true を返す
    public bool Show() {
        if (isShown) {
            return false;
        }

        isShown = true;

        GetComponent<Animator>().SetTrigger("Shown");

        return true;
    }

    public void Hide() {
        if (!isShown) {
            return;
        }

        isShown = false;

        GetComponent<Animator>().SetTrigger("Hidden");
    }
}
