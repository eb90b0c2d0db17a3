/*
 * Handles clicks, presses and releases on a UI button, playing an optional sound and driving the
 * button's Animator with triggers and bools. A click locks the button: it sets isAvailable false
 * on itself and, through GameManager's UI group for this object, on every other button of the
 * group. In this class, revertButton unlocks this button again and EnableOtherButtons(true)
 * unlocks the rest. Show and Hide fire their triggers only when the shown state actually changes.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

public class DefaultButton : MonoBehaviour, IPointerClickHandler, IPointerDownHandler, IPointerUpHandler {
    protected bool isAvailable = true;
    protected Action ClickedCallback;
    private Action downCallback;
    private Action upCallback;
    private string se;
    private string mode = "";
    private bool isShown;

    // 派生クラスが base を呼ばずに上書きすることがあるので、
    // Animator や Text は使うときに取得する
    protected virtual void Awake() {
    }

    // Start is called before the first frame update
    protected virtual void Start() {
    }

    public void SetClickedCallback(Action action) {
        ClickedCallback = action;
    }

    /// <summary>
    /// SetClickedCallback replaces every earlier callback; this one adds to them, and they run in
    /// the order added.
    /// </summary>
    public void AddClickedCallback(Action action) {
        ClickedCallback += action;
    }

    public void SetDownCallback(Action action) {
        downCallback = action;
    }

    public void SetUpCallback(Action action) {
        upCallback = action;
    }

    public void SetSE(string path) {
        se = path;
    }

    public virtual void SetText(string text) {
        transform.Find("Text").GetComponent<Text>().text = text;
    }

    /// <summary>
    /// 見た目を切り替える（"", "sub_option", "alt", "disabled"）
    /// "disabled" のボタンはクリックを受け付けない
    /// </summary>
    public void SetMode(string mode) {
        Animator animator = GetComponent<Animator>();
        // Clearing the old bool first leaves at most one mode bool true: "alt" then "disabled"
        // ends with only disabled set, and "" clears the last one.
        if (this.mode != "") {
            animator.SetBool(this.mode, false);
        }
        if (mode != "") {
            animator.SetBool(mode, true);
        }

        this.mode = mode;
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

    // 押したあと、再び押せるようにする
    public void revertButton() {
        isAvailable = true;
    }

    // 同じUIグループの他のボタンを押せる / 押せないようにする
    public void EnableOtherButtons(bool enable) {
        foreach (GameObject ui in GameManager.Instance.GetUIGroupByObject(gameObject)) {
            // The clicked button itself is skipped, so its own isAvailable stays under its own
            // control.
            if (ui == null || ui == gameObject) {
                continue;
            }

            DefaultButton button = ui.GetComponent<DefaultButton>();
            if (button != null) {
                button.isAvailable = enable;
            }
        }
    }

    // Called when Left Click to this button, or Tap this button.
    public virtual void OnPointerClick(PointerEventData data) {
        // A locked or disabled button ignores the click entirely: no sound, no trigger, no
        // callback.
        if (!isAvailable || mode == "disabled") {
            return;
        }

        if (se != null && se != "") {
            AudioManager.Instance.PlaySE(se, 1.0f);
        }

        GetComponent<Animator>().SetTrigger("Pressed");

        // revertButton されるまで押せない
        isAvailable = false;
        EnableOtherButtons(false);

        // The callback runs after the locks are set, so it can call revertButton or
        // EnableOtherButtons(true) to unlock at once.
        ClickedCallback?.Invoke();
    }

    public void OnPointerDown(PointerEventData data) {
        downCallback?.Invoke();
    }

    public void OnPointerUp(PointerEventData data) {
        upCallback?.Invoke();
    }

    private void OnDestroy() {
        // 終了時などで GameManager が先に破棄されている場合は何もしない
        GameManager gameManager = (GameManager)FindObjectOfType(typeof(GameManager));
        if (gameManager != null) {
            gameManager.RemoveFromUIGroupByObject(gameObject);
        }
    }
}
