/*
 * Shows a text tip through an Animator's Shown and Hidden triggers and can hide it by itself after
 * a delay in milliseconds.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

public class MessageTip : MonoBehaviour {
    public bool isShown;
    private Text textComponent;
    private Coroutine coroutineHide;

    public void Show(string text, float duration = 1000) {
        // The text is replaced even when the tip is already shown, but then the running hide timer
        // is left as is rather than restarted.
        textComponent.text = text;
        
        if (isShown) {
            return;
        }

        isShown = true;

        GetComponent<Animator>().SetTrigger("Shown");

        // A zero or negative duration keeps the tip until Hide is called.
        if (duration > 0) {
            coroutineHide = StartCoroutine(HideAfter(duration));
        }
    }

    public void Hide() {
        // Stopping the timer first means a manual Hide cancels the pending one.
        if (coroutineHide != null) {
            StopCoroutine(coroutineHide);
            coroutineHide = null;
        }

        if (!isShown) {
            return;
        }

        isShown = false;

        GetComponent<Animator>().SetTrigger("Hidden");
    }

    public IEnumerator HideAfter(float duration) {
        yield return new WaitForSeconds(duration/1000);
        Hide();
    }

    private void Awake() {
        textComponent = transform.Find("TextContainer/Text").GetComponent<Text>();
    }

    // Start is called before the first frame update
    void Start() {   
    }

    // Update is called once per frame
    void Update() {   
    }
}
