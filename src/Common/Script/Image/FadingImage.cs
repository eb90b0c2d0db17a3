/*
 * Cross-fades between two stacked sprite layers, each with a Back copy, by firing triggers on an
 * Animator whose speed comes from a duration in milliseconds. SetImage fades in a new sprite and
 * Hide fades to a transparent one, while isShown guards the Shown and Hidden triggers.
 */
using UnityEngine.UI;
using UnityEngine;

public class FadingImage : MonoBehaviour {
    private Animator animator;
    private Image imageCurrent;
    private Image imageNext;

    private Image imageCurrentBack;
    private Image imageNextBack;

    private bool isShown;

    public void SetImage(string src, float duration = 1000) {
        if (duration <= 0) {
            duration = 1;
        }

        // 1000 ms gives speed 1 and 500 ms doubles it; a zero or negative duration is clamped to 1
        // ms, which gives speed 1000.
        animator.speed = 1000f/duration;

        Show();

        imageNext.sprite = Resources.Load<Sprite>(src);
        imageNextBack.sprite = imageNext.sprite;

        animator.SetTrigger("SwitchNext");
    }
    public void UpdateCurrent() {
        // Copies the faded-in sprites into the Current pair so the next switch fades from them.
        imageCurrent.sprite = imageNext.sprite;
        imageCurrentBack.sprite = imageNextBack.sprite;
    }
    public void Show() {
        if (isShown) {
            return;
        }

        isShown = true;
        animator.SetTrigger("Shown");
    }
    public void Hide(float duration = 1000) {
        if (!isShown) {
            return;
        }

        if (duration <= 0) {
            duration = 1;
        }

        animator.speed = 1000f/duration;

        isShown = false;
        imageNext.sprite = Resources.Load<Sprite>("Image/Background/transparent");
        imageNextBack.sprite = imageNext.sprite;

        animator.SetTrigger("SwitchNext");
        animator.SetTrigger("Hidden");
    }

    private void Awake() {
        animator = GetComponent<Animator>();
        // Needs children named Current, Next, CurrentBack and NextBack.
        imageCurrent = transform.Find("Current").GetComponent<Image>();
        imageNext = transform.Find("Next").GetComponent<Image>();

        imageCurrentBack = transform.Find("CurrentBack").GetComponent<Image>();
        imageNextBack = transform.Find("NextBack").GetComponent<Image>();
    }

    // Start is called before the first frame update
    void Start() {   
    }

    // Update is called once per frame
    void Update() {   
    }
}
