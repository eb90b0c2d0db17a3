using UnityEngine;
using UnityEngine.UI;

public class ChapterTitle : MonoBehaviour {
    private bool isShown;
    private string[] effects = new string[0];

    // effect="boku_no fade_in" のように指定された演出を Animator の bool で切り替える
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

        this.effects = effects;
    }

    public void SetText(string text1, string text2) {
        transform.Find("Text1").GetComponent<Text>().text = text1;
        transform.Find("Text2").GetComponent<Text>().text = text2;
    }

    public void Show() {
        if (isShown) {
            return;
        }

        isShown = true;

        GetComponent<Animator>().SetTrigger("Shown");
    }

    public void Hide() {
        if (!isShown) {
            return;
        }

        isShown = false;

        GetComponent<Animator>().SetTrigger("Hidden");
    }
}
